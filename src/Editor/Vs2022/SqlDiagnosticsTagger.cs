/*
 * Produces error squiggles for a SQL buffer from AnalysisEngine results. Construction, buffer
 * edits and settings changes each call Schedule, which cancels the previous request and waits 650
 * ms. Pump then starts AnalyzeAsync, or marks a queued request if a pass is already running, and
 * the running pass reschedules it when it ends. AnalyzeAsync reads the current snapshot under a
 * process-wide semaphore and reuses the last result when the text and settings signature match.
 * Apply then runs on the dispatcher, drops stale results, stores a DiagnosticSnapshot in the
 * buffer properties, publishes the results and raises TagsChanged for the whole snapshot.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using MSSQLTool.Analysis;

namespace MSSQLTool.Editor.Vs2022
{
    /// <summary>
    /// Lightweight asynchronous SQL diagnostics. Analysis runs off the UI thread,
    /// then the error tags are published back on the UI thread.
    /// </summary>
    internal sealed class SqlDiagnosticsTagger : ITagger<IErrorTag>, IDisposable, IAnalysisSettingsListener
    {
        /// <summary>
        /// Buffer property key under which Apply stores the latest DiagnosticSnapshot.
        /// </summary>
        internal const string SnapshotKey = "MSSQLTool.DiagnosticSnapshot";

        private readonly ITextBuffer buffer;
        private readonly Dispatcher dispatcher;
        private readonly AnalysisEngine engine = new AnalysisEngine();
        /// <summary>
        /// Static, so the limit on concurrent analyses is shared by every tagger in the process.
        /// </summary>
        private readonly static SemaphoreSlim ConcurrencyGate = new SemaphoreSlim(MaxConcurrentAnalyses, MaxConcurrentAnalyses);
        private readonly static IEnumerable<ITagSpan<IErrorTag>> Empty = Array.Empty<ITagSpan<IErrorTag>>();

        /// <summary>
        /// Replaced as a whole list by Apply, so GetTags can safely read one reference.
        /// </summary>
        private List<TagSpan<IErrorTag>> tags = new List<TagSpan<IErrorTag>>();
        private CancellationTokenSource pending;
        /// <summary>
        /// Incremented on each Schedule and on Dispose; Pump, AnalyzeAsync and Apply each compare
        /// against it to drop superseded work.
        /// </summary>
        private int analysisVersion;
        private int analysisRunning;
        private int analysisQueued;
        /// <summary>
        /// Signature and result of the last applied pass, used to skip the engine when nothing
        /// relevant changed.
        /// </summary>
        private string lastAppliedSignature;
        private DiagnosticSnapshot lastApplied;
        private bool disposed;
        private const int DebounceMilliseconds = 650;

        private static int MaxConcurrentAnalyses
        {
            // A quarter of the processor count, clamped to 1..2; for example, 4 processors give 1,
            // 8 give 2, and 16 give 4, clamped to 2.
            get { return Math.Max(1, Math.Min(2, Environment.ProcessorCount / 4)); }
        }

        public SqlDiagnosticsTagger(ITextBuffer buffer)
        {
            this.buffer = buffer;
            this.dispatcher = Dispatcher.CurrentDispatcher;
            buffer.Changed += OnBufferChanged;
            AnalysisSettingsWatcher.Register(this);
            MSSQLToolPackage._logger?.Info("MSSQLTool: diagnostics tagger created (native IErrorTag)");
            // Runs an initial analysis for the text already in the buffer.
            Schedule();
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public IEnumerable<ITagSpan<IErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            if (disposed || spans.Count == 0)
            {
                return Empty;
            }
            var current = tags;
            if (current == null || current.Count == 0)
            {
                return Empty;
            }
            // Apply builds every tag on one snapshot, so the first tag's snapshot stands for all
            // of them and is compared with the requested one.
            var snapshot = current[0].Span.Snapshot;
            if (!ReferenceEquals(snapshot, spans[0].Snapshot))
            {
                return Empty;
            }
            var result = new List<ITagSpan<IErrorTag>>();
            foreach (TagSpan<IErrorTag> tag in current)
            {
                if (!ReferenceEquals(tag.Span.Snapshot, snapshot))
                {
                    continue;
                }
                foreach (SnapshotSpan span in spans)
                {
                    if (span.IntersectsWith(tag.Span))
                    {
                        result.Add(tag);
                        // Stopping at the first match keeps a tag from being added twice when it
                        // touches several requested spans.
                        break;
                    }
                }
            }
            return result;
        }

        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            Schedule();
        }

        public void OnAnalysisSettingsChanged()
        {
            Schedule();
        }

        private void Schedule()
        {
            if (disposed)
            {
                return;
            }
            // Cancelling the previous delay means only the last request in a 650 ms burst reaches
            // Pump.
            var cancellation = new CancellationTokenSource();
            CancellationTokenSource previous = Interlocked.Exchange(ref pending, cancellation);
            if (previous != null)
            {
                try { previous.Cancel(); previous.Dispose(); } catch (Exception) { }
            }
            // The version is bumped here, so a pass already in flight sees a newer version and its
            // Apply discards the result.
            int version = Interlocked.Increment(ref analysisVersion);
            CancellationToken token = cancellation.Token;
            // The continuation also runs when the delay is cancelled, so the check inside it is
            // needed; it runs on the thread pool.
            Task.Delay(DebounceMilliseconds, token).ContinueWith(delegate(Task task)
            {
                if (task.IsCanceled || token.IsCancellationRequested)
                {
                    return;
                }
                Pump(version, token);
            }, TaskScheduler.Default);
        }

        private void Pump(int version, CancellationToken token)
        {
            if (disposed || token.IsCancellationRequested) { return; }
            // A later Schedule has superseded this request.
            if (version != Volatile.Read(ref analysisVersion)) { return; }
            if (Interlocked.CompareExchange(ref analysisRunning, 1, 0) != 0)
            {
                // A pass is running; the queued flag makes that pass call Schedule when it
                // finishes.
                Interlocked.Exchange(ref analysisQueued, 1);
                // The running pass may have ended after the failed CompareExchange and read the
                // queued flag before it was set; the request is then rescheduled here.
                if (Volatile.Read(ref analysisRunning) == 0 && Interlocked.Exchange(ref analysisQueued, 0) != 0) Schedule();
                return;
            }
            // Runs without awaiting; AnalyzeAsync catches its own errors.
            Task.Run(() => AnalyzeAsync(version, token));
        }

        private async Task AnalyzeAsync(int version, CancellationToken token)
        {
            try
            {
                // Release sits in the inner finally, so a wait cancelled here does not release a
                // slot it never took.
                await ConcurrencyGate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // Checked again after the wait, because a newer Schedule may have arrived
                    // while this pass was blocked.
                    if (disposed || version != Volatile.Read(ref analysisVersion))
                    {
                        return;
                    }
                    ITextSnapshot snapshot = buffer.CurrentSnapshot;
                    string text = snapshot.GetText();
                    AnalysisSettings settings = SettingsManager.GetAnalysisSettings();
                    // Length, text hash and settings together; an identical signature means the
                    // last applied result still holds, so the engine is skipped. On another snapshot
                    // (an edit undone) that result is applied again: same text, same offsets.
                    string signature = text.Length.ToString() + "|" + MSSQLTool.Model.SqlDocumentModel.Hash(text).ToString() + "|" + settings.Signature();
                    List<AnalysisDiagnostic> results;
                    if (string.Equals(signature, lastAppliedSignature, StringComparison.Ordinal))
                    {
                        // The result already applied to this exact snapshot still holds, so no new
                        // Apply is queued.
                        if (ReferenceEquals(lastApplied.Snapshot, snapshot)) return;
                        results = lastApplied.Diagnostics;
                    }
                    else
                    {
                        results = engine.Analyze(text, settings, -1, token);
                        // Throws so that a cancelled result is never dispatched.
                        token.ThrowIfCancellationRequested();
                    }
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => Apply(version, snapshot, settings, results, text, signature)));
                }
                finally { ConcurrencyGate.Release(); }
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                FeatureDiagnostics.Report("SQL Diagnostics", "Analysis failed", error);
            }
            finally
            {
                // Every exit, including cancellation and failure, clears the running flag and
                // reruns a request queued meanwhile.
                Volatile.Write(ref analysisRunning, 0);
                if (Interlocked.Exchange(ref analysisQueued, 0) != 0 && !disposed)
                {
                    Schedule();
                }
            }
        }

        private void Apply(int version, ITextSnapshot snapshot, AnalysisSettings settings, List<AnalysisDiagnostic> results, string text, string signature)
        {
            if (disposed)
            {
                return;
            }
            // A newer request or a buffer edit arrived since the analysis; Apply waits for that
            // pass instead.
            if (version != Volatile.Read(ref analysisVersion) || !ReferenceEquals(snapshot, buffer.CurrentSnapshot))
            {
                MSSQLToolPackage._logger?.Debug("MSSQLTool: stale diagnostics result discarded");
                return;
            }

            var displayTags = new List<TagSpan<IErrorTag>>();
            foreach (AnalysisDiagnostic item in results)
            {
                if (!settings.showSquiggles)
                {
                    // With squiggles off, no tags are produced, but the results are still stored
                    // and published below.
                    break;
                }
                if (item.Severity == AnalysisSeverity.Info && !settings.showInfoSquiggles)
                {
                    continue;
                }
                // Empty or out-of-range findings are skipped; for example, Start 4 and End 4 gives
                // no tag, nor does End beyond the snapshot length.
                if (item.Start < 0 || item.End <= item.Start || item.End > snapshot.Length)
                {
                    continue;
                }
                // Errors are shown with the syntax-error style and every other severity with the
                // warning style.
                string type = item.Severity == AnalysisSeverity.Error ? "syntax error" : "compiler warning";
                displayTags.Add(new TagSpan<IErrorTag>(new SnapshotSpan(snapshot, item.Start, item.End - item.Start), new ErrorTag(type, item.Message)));
            }

            // Stored even when no squiggles are shown, because the signature shortcut in
            // AnalyzeAsync reuses these diagnostics.
            buffer.Properties[SnapshotKey] = lastApplied = new DiagnosticSnapshot { Snapshot = snapshot, Diagnostics = results, Settings = settings };
            tags = displayTags;
            lastAppliedSignature = signature;
            AnalysisResultsBroker.Publish("active", text, results, settings);
            MSSQLToolPackage._logger?.Info("MSSQLTool: diagnostics analyzed findings=" + results.Count.ToString() + " squiggles=" + displayTags.Count.ToString());
            // Old tags could lie anywhere, so the whole snapshot is reported as changed.
            var changed = new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length));
            try
            {
                // Raised inline on the dispatcher thread, and queued to it otherwise.
                if (dispatcher.CheckAccess()) TagsChanged?.Invoke(this, changed);
                else dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => TagsChanged?.Invoke(this, changed)));
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            // Makes any Apply still queued discard its result.
            Interlocked.Increment(ref analysisVersion);
            AnalysisSettingsWatcher.Unregister(this);
            buffer.Changed -= OnBufferChanged;
            CancellationTokenSource cancellation = Interlocked.Exchange(ref pending, null);
            if (cancellation != null)
            {
                try { cancellation.Cancel(); cancellation.Dispose(); } catch (Exception) { }
            }
            tags = new List<TagSpan<IErrorTag>>();
        }
    }
}
