/*
 * Answers the editor's light bulb questions for one view and buffer by analyzing the whole current
 * text at the caret and wrapping at most one quick fix in an action. HasSuggestedActionsAsync
 * reads the caret on the calling thread and runs FindFix on the thread pool, while
 * GetSuggestedActions runs it inline; both build the same Fix. Buffer edits restart a 400 ms timer
 * on the view's dispatcher, and its tick raises SuggestedActionsChanged so the editor asks again.
 * Dispose detaches the timer and buffer handler, and the disposed flag turns late callbacks into
 * no-ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using MSSQLTool.Analysis;
using ITextEdit = Microsoft.VisualStudio.Text.ITextEdit;

namespace MSSQLTool.Editor.Vs2022
{
    /// <summary>
    /// Light bulb offering the quick fix for the analysis diagnostic under the
    /// caret. Suggestions are computed off the UI thread when asked, and a buffer
    /// change raises SuggestedActionsChanged after a short pause.
    /// </summary>
    internal sealed class SqlSuggestedActionsSource : ISuggestedActionsSource, IDisposable
    {
        /// <summary>
        /// Each edit pushes the refresh back by this much: edits at 0, 100 and 300 ms give one
        /// SuggestedActionsChanged at about 700 ms.
        /// </summary>
        private const int RefreshDelayMilliseconds = 400;

        private readonly ITextView view;
        private readonly ITextBuffer buffer;
        private readonly DispatcherTimer refresh;
        /// <summary>
        /// Set once by Dispose and checked by FindFix, OnBufferChanged, the posted restart and the
        /// tick, any of which may run after disposal.
        /// </summary>
        private bool disposed;

        public SqlSuggestedActionsSource(ITextView view, ITextBuffer buffer)
        {
            this.view = view;
            this.buffer = buffer;
            Dispatcher uiDispatcher = null;
            // Reading the visual element may throw; any failure just leaves uiDispatcher null and
            // the fallback below is used.
            try
            {
                if (view is IWpfTextView wpfView)
                {
                    uiDispatcher = wpfView.VisualElement?.Dispatcher;
                }
            }
            catch (Exception)
            {
            }

            // A plain Dispatcher.CurrentDispatcher cannot drive the tick: the
            // first time the bulb source is created it can be running inside the
            // IntelliSense async pipeline, which uses VS's custom dispatcher, and
            // timer events posted through the real HWND dispatcher do not land on
            // it. Bind the view's own UI dispatcher when we can, and fall back to
            // the thread dispatcher otherwise.
            refresh = new DispatcherTimer(DispatcherPriority.Background, uiDispatcher ?? Dispatcher.CurrentDispatcher)
            {
                // Coalesce a burst of edits (typing, paste, block edit) into one
                // suggestion refresh after the writing pause, instead of
                // re-analyzing on every keystroke.
                Interval = TimeSpan.FromMilliseconds(RefreshDelayMilliseconds)
            };
            refresh.Tick += OnRefreshTick;

            // The buffer's event holds a reference to this source until Dispose removes the
            // handler.
            buffer.Changed += OnBufferChanged;
        }

        public event EventHandler<EventArgs> SuggestedActionsChanged;

        public bool TryGetTelemetryId(out Guid telemetryId)
        {
            telemetryId = Guid.Empty;
            return false;
        }

        public Task<bool> HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancel)
        {
            // The caret is read here on the caller's thread, so the pool task needs only the
            // offset and the buffer; -1 means the position could not be read.
            int caret = CurrentCaretOffset();
            if (caret < 0 || cancel.IsCancellationRequested)
            {
                return Task.FromResult(false);
            }

            // FindFix runs on the thread pool; the token also cancels the task if it has not
            // started yet.
            return Task.Run(() => FindFix(caret, cancel).HasValue, cancel);
        }

        public IEnumerable<SuggestedActionSet> GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancel)
        {
            // Runs synchronously; a caret of -1 makes FindFix return null, giving an empty result.
            Fix? fix = FindFix(CurrentCaretOffset(), cancel);
            if (!fix.HasValue)
            {
                return Enumerable.Empty<SuggestedActionSet>();
            }

            // A single set holding one action, with no category name or title.
            return new[]
            {
                new SuggestedActionSet(null, new ISuggestedAction[] { new QuickFixAction(fix.Value.Display, fix.Value.Apply) }, null, SuggestedActionSetPriority.Medium)
            };
        }

        private int CurrentCaretOffset()
        {
            try
            {
                CaretPosition caret = view.Caret.Position;
                return caret.BufferPosition.Position;
            }
            catch (Exception)
            {
                // -1 is the failure marker that FindFix and its callers treat as no fix.
                return -1;
            }
        }

        /// <summary>
        /// Returns null for every way of having no fix: cancellation, disposal, a bad caret,
        /// analysis switched off, no fixable diagnostic at the caret, no buildable edit, or an
        /// exception.
        /// </summary>
        private Fix? FindFix(int caret, CancellationToken cancel)
        {
            if (cancel.IsCancellationRequested || disposed || caret < 0)
            {
                return null;
            }

            try
            {
                AnalysisSettings settings = SettingsManager.GetAnalysisSettings();
                if (!settings.enabled)
                {
                    return null;
                }

                ITextSnapshot snapshot = buffer.CurrentSnapshot;
                string sql = snapshot.GetText();
                // The caret may sit at the very end of the text: for "SELECT 1" (8 characters)
                // offset 8 passes and 9 is rejected.
                if (caret > sql.Length)
                {
                    return null;
                }

                AnalysisDiagnostic diagnostic = QuickFixService.FindFixableAtCaret(sql, caret, settings);
                if (diagnostic == null)
                {
                    return null;
                }

                // Start, length and replacement are captured by the Apply closure, so they stay
                // tied to this text; a buffer edited between building and invoking the fix is
                // left as it is.
                if (!QuickFixService.TryBuildEdit(sql, diagnostic, out int start, out int length, out string replacement))
                {
                    return null;
                }

                string title = AnalysisResultsBroker.RuleTitle(diagnostic.RuleId);
                // The label is the localized word for Fix followed by the rule's title.
                string display = LocalizationManager.T("Fix") + ": " + title;
                return new Fix
                {
                    Display = display,
                    Apply = () =>
                    {
                        try
                        {
                            using (ITextEdit edit = buffer.CreateEdit())
                            {
                                if (edit.Snapshot != snapshot)
                                {
                                    return;
                                }

                                // A zero length means a pure insertion at start; otherwise the
                                // span is replaced.
                                if (length == 0)
                                {
                                    edit.Insert(start, replacement);
                                }
                                else
                                {
                                    edit.Replace(new Span(start, length), replacement);
                                }

                                edit.Apply();
                            }
                        }
                        catch (Exception ex)
                        {
                            FeatureDiagnostics.Report("Code Analysis", "Applying a light bulb fix failed", ex);
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                FeatureDiagnostics.Report("Code Analysis", "Building light bulb suggestions failed", ex);
                return null;
            }
        }

        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            if (disposed)
            {
                return;
            }

            try
            {
                // Timer restarts happen on the timer's dispatcher thread; an edit raised on
                // another thread posts the restart there instead.
                if (refresh.Dispatcher.CheckAccess())
                {
                    // Stop then Start resets the countdown, so only the last edit of a burst leads
                    // to a tick.
                    refresh.Stop();
                    refresh.Start();
                }
                else
                {
                    refresh.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Dispose may have run before the posted action executes.
                        if (disposed)
                        {
                            return;
                        }

                        refresh.Stop();
                        refresh.Start();
                    }));
                }
            }
            catch (Exception)
            {
                // Without the timer, fall back to refreshing immediately.
                SuggestedActionsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private void OnRefreshTick(object sender, EventArgs e)
        {
            // Stopping makes each tick one-shot; the next edit starts the timer again.
            refresh.Stop();
            if (disposed)
            {
                return;
            }

            SuggestedActionsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            // Timer cleanup is wrapped so a failure there still lets the buffer handler be removed
            // below.
            try
            {
                refresh.Stop();
                refresh.Tick -= OnRefreshTick;
            }
            catch (Exception)
            {
            }
            buffer.Changed -= OnBufferChanged;
        }

        /// <summary>
        /// Display text plus a closure holding the snapshot, span and replacement that FindFix
        /// found.
        /// </summary>
        private struct Fix
        {
            public string Display;
            public Action Apply;
        }

        /// <summary>
        /// Plain action with no icon, preview or nested sets; Invoke runs the Fix closure unless
        /// the token is already cancelled.
        /// </summary>
        private sealed class QuickFixAction : ISuggestedAction
        {
            private readonly string display;
            private readonly Action apply;

            public QuickFixAction(string displayText, Action apply)
            {
                display = displayText;
                this.apply = apply;
            }

            public string DisplayText => display;

            public string IconAutomationText => null;

            public string InputGestureText => null;

            public Microsoft.VisualStudio.Imaging.Interop.ImageMoniker IconMoniker => default;

            public bool HasActionSets => false;

            public Task<IEnumerable<SuggestedActionSet>> GetActionSetsAsync(CancellationToken cancel)
            {
                return Task.FromResult<IEnumerable<SuggestedActionSet>>(null);
            }

            public bool HasPreview => false;

            public Task<object> GetPreviewAsync(CancellationToken cancel)
            {
                return Task.FromResult<object>(null);
            }

            public void Invoke(CancellationToken cancel)
            {
                if (!cancel.IsCancellationRequested)
                {
                    apply();
                }
            }

            public bool TryGetTelemetryId(out Guid telemetryId)
            {
                telemetryId = Guid.Empty;
                return false;
            }

            public void Dispose()
            {
            }
        }
    }
}
