/*
 * Highlights ranges related to the caret in a SQL buffer by classifying them, with the analysis
 * run off the UI thread. The constructor starts a timer that polls for a text view showing the
 * buffer. Once a view is found, caret moves, buffer edits and colour-setting changes restart a 120
 * ms debounce timer whose tick calls Analyze. Analyze captures the snapshot and caret and runs the
 * analyzer on a thread-pool task. Apply is then marshalled back to the dispatcher and publishes
 * the spans only if no newer request has started and the buffer has not moved on. The
 * running/queued flags are shared between the dispatcher and the worker through Interlocked
 * operations.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;

namespace MSSQLTool.Editor.Vs2022
{
    internal sealed class RelatedHighlightClassifier : IClassifier, IDisposable
    {
        /// <summary>
        /// A burst of caret moves or keystrokes closer together than this keeps restarting the
        /// debounce timer, so only one analysis runs after the burst ends.
        /// </summary>
        private const int DebounceMilliseconds = 120;
        private const int AttachIntervalMilliseconds = 250;
        /// <summary>
        /// At a 250 ms interval, 40 attempts poll for about 10 seconds before polling pauses for
        /// AttachBackoff.
        /// </summary>
        private const int AttachAttemptsBeforeBackoff = 40;
        private readonly ITextBuffer buffer;
        private readonly IClassificationType classification;
        private readonly IClassificationFormatMapService formatMapService;
        private readonly Dispatcher dispatcher;
        private readonly DispatcherTimer debounce;
        private readonly DispatcherTimer attach;
        private ITextView view;
        private IClassificationFormatMap formatMap;
        /// <summary>
        /// Only ever replaced by a new list, never changed in place, so a reader holding the old
        /// reference sees a complete set.
        /// </summary>
        private List<ClassificationSpan> spans = new List<ClassificationSpan>();
        /// <summary>
        /// Snapshot the published spans were built on; GetClassificationSpans answers only for this
        /// exact snapshot.
        /// </summary>
        private ITextSnapshot spanSnapshot;
        /// <summary>
        /// Together with lastAnalyzedCaret, this lets Analyze skip a pass when neither the text
        /// version nor the caret moved; -1 forces the next pass.
        /// </summary>
        private int lastAnalyzedVersion = -1;
        private int lastAnalyzedCaret = -1;
        /// <summary>
        /// Incremented for each started analysis and on Dispose; Apply discards any result whose
        /// version is no longer the latest.
        /// </summary>
        private int analysisVersion;
        /// <summary>
        /// Set to 1 while a worker pass runs; analysisQueued records a request that arrived
        /// meanwhile, so the finished pass reschedules it.
        /// </summary>
        private int analysisRunning;
        private int analysisQueued;
        private int attachAttempts;
        /// <summary>
        /// EnsureViewAttach does not restart polling before this time, which spaces out retries
        /// after a back-off or a closed view.
        /// </summary>
        private DateTime attachRetryAfterUtc = DateTime.MinValue;
        private static readonly TimeSpan AttachBackoff = TimeSpan.FromSeconds(5);
        private CancellationTokenSource analysisCancellation;
        private bool disposed;
        private bool themeSubscribed;

        public RelatedHighlightClassifier(
            ITextBuffer buffer,
            IClassificationType classification,
            IClassificationFormatMapService formatMapService = null)
        {
            this.buffer = buffer;
            this.classification = classification;
            this.formatMapService = formatMapService;
            // Captured so that both timers and BeginInvoke deliver work to the thread that created
            // the classifier.
            dispatcher = Dispatcher.CurrentDispatcher;

            debounce = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(DebounceMilliseconds)
            };
            debounce.Tick += OnDebounceTick;

            attach = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(AttachIntervalMilliseconds)
            };
            attach.Tick += OnAttachTick;
            // Polling starts at once because a view for the buffer may not exist yet when the
            // classifier is built.
            attach.Start();

            buffer.Changed += OnBufferChanged;

            // This event may arrive on any thread; OnColorSettingsChanged marshals its work to the
            // dispatcher.
            ColorSettingsRuntime.Changed += OnColorSettingsChanged;

            MSSQLToolPackage._logger?.Info("MSSQLTool: related highlight classifier created");
        }

        /// <summary>
        /// Occurs when highlight spans for the text buffer change.
        /// </summary>
        public event EventHandler<ClassificationChangedEventArgs>? ClassificationChanged;

        /// <summary>
        /// Returns the related-highlight spans intersecting the requested <paramref name="span"/>.
        /// </summary>
        /// <param name="span">The range of text to be tagged.</param>
        /// <returns>The computed spans, or an empty list.</returns>
        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            if (disposed)
            {
                return new List<ClassificationSpan>();
            }

            // Asking for spans re-arms view polling if it had backed off, so a buffer that gets a
            // view later is still picked up.
            EnsureViewAttach();

            // Both fields are copied to locals so that the checks and the loop below work on one
            // list even if Apply replaces the fields meanwhile.
            List<ClassificationSpan> source = spans;
            ITextSnapshot computedSnapshot = spanSnapshot;
            if (source == null || source.Count == 0 || computedSnapshot == null)
            {
                return new List<ClassificationSpan>();
            }

            // Return spans only for the snapshot they were computed on, so offsets from an older
            // document are never applied to a newer one.
            if (!ReferenceEquals(computedSnapshot, span.Snapshot))
            {
                return new List<ClassificationSpan>();
            }

            // Only the spans touching the requested range are returned; the rest of the cached set
            // is left out.
            var filtered = new List<ClassificationSpan>();
            foreach (ClassificationSpan current in source)
            {
                if (current.Span.IntersectsWith(span))
                {
                    filtered.Add(current);
                }
            }

            return filtered;
        }

        private void OnAttachTick(object? sender, EventArgs e)
        {
            // The timer is no longer needed once a view is attached or the classifier is disposed.
            if (disposed || view != null)
            {
                attach.Stop();
                return;
            }

            // Example: the 41st tick stops the timer and sets a retry time 5 s ahead;
            // EnsureViewAttach may then restart it with the count reset.
            if (++attachAttempts > AttachAttemptsBeforeBackoff)
            {
                attach.Stop();
                attachRetryAfterUtc = DateTime.UtcNow + AttachBackoff;
                return;
            }

            // No view yet: polling continues on the next tick.
            if (!SqlEditorServices.TryGetView(buffer, out ITextView found) || found == null)
            {
                return;
            }

            view = found;
            // Counted per attached view, so a buffer that never shows in a view does not count.
            RelatedHighlightActivation.Register();
            // Reset so that polling after a later view close starts a fresh count of 40.
            attachAttempts = 0;
            attach.Stop();
            // These handlers are removed again in OnViewClosed and Dispose.
            view.Caret.PositionChanged += OnCaretPositionChanged;
            view.Closed += OnViewClosed;
            // The format map needs the view, so the colour can only be applied now; Schedule then
            // triggers the first analysis.
            RelatedHighlightPalette.Invalidate();
            SubscribeTheme();
            ApplyThemeColor();
            Schedule();
        }

        /// <summary>
        /// Re-arms the view attach timer after it has backed off because no text view was ready.
        /// </summary>
        private void EnsureViewAttach()
        {
            // Nothing to re-arm if disposed, already attached or already polling.
            if (disposed || view != null || attach.IsEnabled)
            {
                return;
            }

            // Respects the back-off set by OnAttachTick or OnViewClosed.
            if (DateTime.UtcNow < attachRetryAfterUtc)
            {
                return;
            }

            attachAttempts = 0;
            attach.Start();
        }

        private void OnDebounceTick(object? sender, EventArgs e)
        {
            // The timer is stopped so that each Schedule yields a single tick.
            debounce.Stop();
            Analyze();
        }

        /// <summary>
        /// Restarts the debounce timer for a new highlight analysis.
        /// </summary>
        private void Schedule()
        {
            if (disposed)
            {
                return;
            }

            EnsureViewAttach();
            // Stopping before starting restarts the full 120 ms interval rather than keeping the
            // remaining time.
            debounce.Stop();
            debounce.Start();
        }

        private void Analyze()
        {
            if (disposed)
            {
                return;
            }

            ITextSnapshot snapshot = buffer.CurrentSnapshot;
            ITextView activeView = view;
            if (snapshot == null || activeView == null)
            {
                // Without a view there is no caret; the analysis is scheduled again once
                // OnAttachTick attaches a view.
                EnsureViewAttach();
                return;
            }

            int caret;
            // If reading the caret position fails, this pass is skipped.
            try
            {
                caret = activeView.Caret.Position.BufferPosition.Position;
            }
            catch
            {
                return;
            }

            // Repeated ticks with no edit and no caret move do no work.
            if (snapshot.Version.VersionNumber == lastAnalyzedVersion && caret == lastAnalyzedCaret)
            {
                return;
            }

            lastAnalyzedVersion = snapshot.Version.VersionNumber;
            lastAnalyzedCaret = caret;

            // The version is taken before the running check, so even a request that only gets
            // queued makes the running pass's result stale in Apply.
            int version = Interlocked.Increment(ref analysisVersion);
            if (Interlocked.CompareExchange(ref analysisRunning, 1, 0) != 0)
            {
                Interlocked.Exchange(ref analysisQueued, 1);
                // Cleared so that the rescheduled pass, which sees the same version and caret, is
                // not skipped by the duplicate check above.
                lastAnalyzedVersion = -1;
                // The running pass may have ended after the failed CompareExchange and read the
                // queued flag before it was set; the request is then rescheduled here.
                if (Volatile.Read(ref analysisRunning) == 0 && Interlocked.Exchange(ref analysisQueued, 0) != 0)
                {
                    Schedule();
                }

                return;
            }

            // The previous pass's token is cancelled so its worker stops early or its result is
            // dropped before dispatch.
            var cancellation = new CancellationTokenSource();
            CancellationTokenSource previous = Interlocked.Exchange(ref analysisCancellation, cancellation);
            if (previous != null)
            {
                try
                {
                    previous.Cancel();
                    previous.Dispose();
                }
                catch
                {
                }
            }

            CancellationToken token = cancellation.Token;
            // The worker reads the captured snapshot rather than the buffer, so edits made
            // meanwhile do not change the text being analyzed.
            _ = System.Threading.Tasks.Task.Run(() => AnalyzeCore(version, snapshot, caret, token));
        }

        /// <summary>
        /// Runs on a thread-pool thread. It computes highlight ranges for one snapshot and caret,
        /// then queues Apply on the dispatcher.
        /// </summary>
        private void AnalyzeCore(int version, ITextSnapshot snapshot, int caret, CancellationToken token)
        {
            List<MSSQLTool.Completion.HighlightSpan> found = null;
            string logDescription = null;
            try
            {
                if (disposed || token.IsCancellationRequested)
                {
                    return;
                }

                // The caret offset and the text come from the same snapshot, so the offsets the
                // analyzer returns match this text.
                string text = snapshot.GetText();
                found = MSSQLTool.Completion.SqlPromptHighlightAnalyzer.Analyze(text, caret);
                // The log description is built only when highlight logging is on, to avoid
                // describing every pass.
                if (ModuleLogSettings.IsEnabled(LogModule.Highlight))
                {
                    logDescription = HighlightLogDescription.DescribeHighlight(text, caret, found);
                }
            }
            catch
            {
                // A failing analysis yields an empty list, so Apply clears the highlights instead
                // of leaving the old ones.
                found = new List<MSSQLTool.Completion.HighlightSpan>();
            }
            finally
            {
                // Cleared in finally so that every exit, including the early return, lets the next
                // pass start.
                Thread.VolatileWrite(ref analysisRunning, 0);
                if (Interlocked.Exchange(ref analysisQueued, 0) != 0 && !disposed)
                {
                    // Schedule touches the timers and attach fields, which belong to the
                    // dispatcher thread.
                    dispatcher.BeginInvoke(new Action(Schedule));
                }
            }

            // found stays null only after the early return for disposal or cancellation; nothing
            // is dispatched then.
            if (found == null || token.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // Apply replaces the span fields and raises ClassificationChanged, so it runs on
                // the dispatcher thread.
                dispatcher.BeginInvoke(
                    new Action(() => Apply(version, snapshot, found, logDescription)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Publishes computed highlight spans once no newer snapshot or caret request has superseded them.
        /// </summary>
        private void Apply(
            int version,
            ITextSnapshot snapshot,
            List<MSSQLTool.Completion.HighlightSpan> found,
            string logDescription = null)
        {
            // A newer Analyze or Dispose has bumped the version since this pass started.
            if (disposed || version != Volatile.Read(ref analysisVersion))
            {
                return;
            }

            // The buffer changed after the capture; the buffer-change Schedule will produce a pass
            // for the new snapshot.
            if (!ReferenceEquals(snapshot, buffer.CurrentSnapshot))
            {
                return;
            }

            var next = new List<ClassificationSpan>();
            // With the feature off, next stays empty, so publishing it clears every highlight.
            if (RelatedHighlightPalette.IsFeatureEnabled)
            {
                foreach (MSSQLTool.Completion.HighlightSpan highlight in found)
                {
                    // Ranges outside the snapshot are dropped; for example, start 10 and length 5
                    // on a 12-character snapshot end at 15 and are skipped.
                    if (highlight.Length <= 0
                        || highlight.Start < 0
                        || highlight.Start + highlight.Length > snapshot.Length)
                    {
                        continue;
                    }

                    next.Add(new ClassificationSpan(
                        new SnapshotSpan(snapshot, highlight.Start, highlight.Length),
                        classification));
                }
            }

            // An identical set on the same snapshot raises no event, so the editor does not redraw
            // needlessly.
            if (ReferenceEquals(spanSnapshot, snapshot) && SameSpans(spans, next))
            {
                return;
            }

            bool wasEmpty = spans == null || spans.Count == 0;
            // Computed before the fields are replaced, because it needs the old spans and their
            // snapshot.
            SnapshotSpan changed = ChangedSpan(spanSnapshot, spans, snapshot, next);
            spans = next;
            spanSnapshot = snapshot;
            // Logs only when highlights go from none to some, not on every update.
            if (wasEmpty && next.Count > 0)
            {
                MSSQLToolPackage._logger?.Info("MSSQLTool: related highlight spans=" + next.Count);
            }

            if (!string.IsNullOrEmpty(logDescription))
            {
                try
                {
                    MSSQLToolPackage._logger?.Info(
                        logDescription + " color=" + HighlightLogDescription.ColorText(RelatedHighlightPalette.Block));
                }
                catch
                {
                }
            }

            // Only the range covering the old and new spans is reported as changed.
            ClassificationChanged?.Invoke(this, new ClassificationChangedEventArgs(changed));
        }

        /// <summary>
        /// Returns the range whose classification must be invalidated after the span set changes.
        /// </summary>
        private static SnapshotSpan ChangedSpan(
            ITextSnapshot previousSnapshot,
            List<ClassificationSpan> previous,
            ITextSnapshot snapshot,
            List<ClassificationSpan> next)
        {
            // start and end build the smallest range covering the old spans (translated to the new
            // snapshot) and the new spans. For example, old [5,9) after a two-character insert at
            // 0 becomes [7,11); with new [20,24) the result is [7,24).
            int start = int.MaxValue;
            int end = -1;

            if (previousSnapshot != null && previous != null)
            {
                foreach (ClassificationSpan span in previous)
                {
                    SnapshotSpan translated;
                    try
                    {
                        // EdgeInclusive lets an old span grow over text inserted at its edges, so
                        // the redraw covers that text too.
                        translated = span.Span.TranslateTo(snapshot, SpanTrackingMode.EdgeInclusive);
                    }
                    catch
                    {
                        // If any old span cannot be translated, the whole snapshot is invalidated
                        // instead.
                        return new SnapshotSpan(snapshot, 0, snapshot.Length);
                    }

                    if (translated.Start.Position < start)
                    {
                        start = translated.Start.Position;
                    }

                    if (translated.End.Position > end)
                    {
                        end = translated.End.Position;
                    }
                }
            }

            foreach (ClassificationSpan span in next)
            {
                if (span.Span.Start.Position < start)
                {
                    start = span.Span.Start.Position;
                }

                if (span.Span.End.Position > end)
                {
                    end = span.Span.End.Position;
                }
            }

            // With no spans on either side, start stays int.MaxValue and end stays -1, so the
            // result is an empty span clamped to the snapshot's end.
            if (end <= start)
            {
                return new SnapshotSpan(snapshot, Math.Min(Math.Max(start, 0), snapshot.Length), 0);
            }

            // The end is clamped so that an old span translated beyond the snapshot length cannot
            // overrun it.
            return new SnapshotSpan(snapshot, start, Math.Min(end, snapshot.Length) - start);
        }

        /// <summary>
        /// Compares two span collections by range boundaries.
        /// </summary>
        private static bool SameSpans(List<ClassificationSpan> left, List<ClassificationSpan> right)
        {
            // Two nulls count as equal, and a single null as different.
            if (left == null || right == null)
            {
                return ReferenceEquals(left, right);
            }

            if (left.Count != right.Count)
            {
                return false;
            }

            // Pairs are compared by index, so the same ranges in another order count as different;
            // the classification type is not compared.
            for (int i = 0; i < left.Count; i++)
            {
                if (left[i].Span.Start != right[i].Span.Start)
                {
                    return false;
                }

                if (left[i].Span.Length != right[i].Span.Length)
                {
                    return false;
                }
            }

            return true;
        }

        private void OnCaretPositionChanged(object? sender, CaretPositionChangedEventArgs e)
        {
            Schedule();
        }

        private void SubscribeTheme()
        {
            if (themeSubscribed)
            {
                return;
            }

            // The flag is set before subscribing, so a failed subscription is not retried.
            themeSubscribed = true;
            try
            {
                VSColorTheme.ThemeChanged += OnThemeChanged;
            }
            catch
            {
            }
        }

        private void OnThemeChanged(ThemeChangedEventArgs e)
        {
            // A theme change can alter the palette's colour, so the cached brush is dropped and
            // reapplied.
            RelatedHighlightPalette.Invalidate();
            ApplyThemeColor();
        }

        private void OnColorSettingsChanged(object sender, EventArgs e)
        {
            try
            {
                if (disposed)
                {
                    return;
                }

                // Resetting the last version and caret forces a fresh analysis under the new
                // settings even if text and caret are unchanged.
                Action refresh = () =>
                {
                    RelatedHighlightPalette.Invalidate();
                    ApplyThemeColor();
                    lastAnalyzedVersion = -1;
                    lastAnalyzedCaret = -1;
                    // If the feature was just turned off, the visible spans are cleared now rather
                    // than at the next analysis.
                    ClearSpansWhenDisabled();
                    Schedule();
                };

                // Runs inline when already on the dispatcher thread, and is queued to it
                // otherwise.
                if (dispatcher.CheckAccess())
                {
                    refresh();
                }
                else
                {
                    dispatcher.BeginInvoke(refresh);
                }
            }
            catch (Exception ex)
            {
                FeatureDiagnostics.Report("SQL Highlight", "The related-highlight colour could not be refreshed", ex);
            }
        }

        /// <summary>
        /// Applies the configured related-highlight background to this classifier's format entry.
        /// </summary>
        private void ApplyThemeColor()
        {
            if (disposed)
            {
                return;
            }

            try
            {
                // The format map is fetched once and cached; it needs the attached view, so
                // nothing is applied before attachment.
                if (formatMap == null)
                {
                    if (formatMapService == null || view == null)
                    {
                        return;
                    }

                    formatMap = formatMapService.GetClassificationFormatMap(view);
                }

                if (formatMap == null)
                {
                    return;
                }

                Microsoft.VisualStudio.Text.Formatting.TextFormattingRunProperties textProperties =
                    formatMap.GetTextProperties(classification);
                // When the feature is off, a transparent background hides any spans still
                // classified.
                System.Windows.Media.Brush brush = RelatedHighlightPalette.IsFeatureEnabled
                    ? RelatedHighlightPalette.CreateBrush()
                    : RelatedHighlightPalette.CreateTransparentBrush();
                formatMap.SetTextProperties(
                    classification,
                    textProperties.SetBackgroundBrush(brush));
            }
            catch (Exception ex)
            {
                FeatureDiagnostics.Report("SQL Highlight", "The related-highlight colour could not be applied", ex);
            }
        }

        private void ClearSpansWhenDisabled()
        {
            if (RelatedHighlightPalette.IsFeatureEnabled)
            {
                return;
            }

            if (spans == null || spans.Count == 0)
            {
                return;
            }

            ITextSnapshot snapshot = buffer.CurrentSnapshot;
            if (snapshot == null)
            {
                return;
            }

            // The invalidated range covers the old spans translated to the current snapshot.
            SnapshotSpan changed = ChangedSpan(spanSnapshot, spans, snapshot, new List<ClassificationSpan>());
            spans = new List<ClassificationSpan>();
            spanSnapshot = snapshot;
            ClassificationChanged?.Invoke(this, new ClassificationChangedEventArgs(changed));
        }

        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            Schedule();
        }

        private void OnViewClosed(object sender, EventArgs e)
        {
            // Guards against running the cleanup a second time.
            if (view == null)
            {
                return;
            }

            view.Caret.PositionChanged -= OnCaretPositionChanged;
            view.Closed -= OnViewClosed;
            view = null;
            // Balances the Register made when this view was attached.
            RelatedHighlightActivation.Unregister();

            debounce.Stop();
            attach.Stop();
            // Polling may resume only after the back-off, for example when the editor next asks
            // for spans.
            attachRetryAfterUtc = DateTime.UtcNow + AttachBackoff;
            // Reset so that a view attached later runs a full analysis even at the same version
            // and caret.
            lastAnalyzedVersion = -1;
            lastAnalyzedCaret = -1;
            CancelPendingAnalysis();
        }

        private void CancelPendingAnalysis()
        {
            // Swapping in null ensures only one caller cancels and disposes a given token source.
            CancellationTokenSource previous = Interlocked.Exchange(ref analysisCancellation, null);
            if (previous == null)
            {
                return;
            }

            try
            {
                previous.Cancel();
                previous.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops analysis, releases timers/subscriptions, and clears cached classification state.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // Set first so that handlers and worker callbacks arriving mid-dispose return early.
            disposed = true;
            // Bumping the version makes Apply discard any result already queued on the dispatcher.
            Interlocked.Increment(ref analysisVersion);

            if (themeSubscribed)
            {
                try
                {
                    VSColorTheme.ThemeChanged -= OnThemeChanged;
                }
                catch
                {
                }

                themeSubscribed = false;
            }

            formatMap = null;

            debounce.Stop();
            debounce.Tick -= OnDebounceTick;
            attach.Stop();
            attach.Tick -= OnAttachTick;
            buffer.Changed -= OnBufferChanged;
            ColorSettingsRuntime.Changed -= OnColorSettingsChanged;
            if (view != null)
            {
                view.Caret.PositionChanged -= OnCaretPositionChanged;
                view.Closed -= OnViewClosed;
                view = null;
                RelatedHighlightActivation.Unregister();
            }

            CancelPendingAnalysis();
            // Drops the published highlights; GetClassificationSpans already returns empty once
            // disposed.
            spans = new List<ClassificationSpan>();
        }
    }
}
