/*
 * Highlights the parenthesis pair around the caret in a SQL buffer. Buffer edits and caret moves
 * restart a short debounce timer. Its tick captures the snapshot and caret and runs the matcher on
 * a worker task over a per-version cache of single-character parenthesis tokens. The result is
 * posted back to the captured dispatcher, where Apply drops stale requests by id and snapshot,
 * swaps the span list and raises ClassificationChanged over the old and new spans. The view is not
 * passed in: a polling timer looks it up through SqlEditorServices, then hooks caret, close and
 * theme events and writes the highlight brush into the view's format map.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using System.Windows.Media;
using MSSQLTool.Model;

namespace MSSQLTool.Editor.Vs2022
{
    /// <summary>
    /// Highlights the innermost pair of parentheses that encloses the caret.
    /// Tokenizing is off the UI thread; span publication is marshalled back to it.
    /// </summary>
    internal sealed class BraceMatchClassifier : IClassifier, IDisposable
    {
        /// <summary>
        /// A burst of edits or caret moves inside 60 ms collapses into one analysis, because
        /// Schedule restarts the timer on each call.
        /// </summary>
        private const int DebounceMilliseconds = 60;
        private const int AttachIntervalMilliseconds = 250;
        /// <summary>
        /// With the 250 ms interval, 40 failed lookups span about ten seconds of polling before the
        /// AttachBackoff pause begins.
        /// </summary>
        private const int AttachAttemptsBeforeBackoff = 40;
        private static readonly TimeSpan AttachBackoff = TimeSpan.FromSeconds(5);

        private readonly ITextBuffer buffer;
        private readonly IClassificationType classification;
        private readonly IClassificationType shellBraceType;
        private readonly IClassificationFormatMapService formatMapService;
        /// <summary>
        /// Captured at construction, so both timers tick on this thread and every Apply call is
        /// posted to it.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher dispatcher;
        private readonly System.Windows.Threading.DispatcherTimer debounce;
        private readonly System.Windows.Threading.DispatcherTimer attach;
        /// <summary>
        /// Guards tokenSnapshot and tokenList, which worker tasks read and write in ParenthesesFor.
        /// </summary>
        private readonly object tokenGate = new object();

        private ITextView view;
        private IClassificationFormatMap formatMap;
        /// <summary>
        /// Colour of the last brush written to the format map; it is null when that brush was not a
        /// SolidColorBrush, and logging then falls back to the palette block colour.
        /// </summary>
        private Color? appliedColor;
        private bool themeSubscribed;
        /// <summary>
        /// The list is replaced as a whole and never mutated after assignment, so readers can
        /// iterate a reference they captured earlier.
        /// </summary>
        private List<ClassificationSpan> spans = new List<ClassificationSpan>();
        private ITextSnapshot spanSnapshot;
        /// <summary>
        /// Version and caret of the last analysis; setting both to -1 forces the next Analyze to
        /// run even if neither has changed.
        /// </summary>
        private int lastVersion = -1;
        private int lastCaret = -1;
        /// <summary>
        /// Bumped for each analysis and on close and dispose; Apply discards any result whose id is
        /// no longer the current value.
        /// </summary>
        private int requestId;
        private int attachAttempts;
        /// <summary>
        /// Until this time passes, EnsureViewAttach will not restart the attach timer.
        /// </summary>
        private DateTime attachRetryAfterUtc = DateTime.MinValue;
        /// <summary>
        /// The snapshot that the cached parenthesis list was built from; the cache is matched by
        /// version number only.
        /// </summary>
        private ITextSnapshot tokenSnapshot;
        private List<MSSQLTool.Model.SqlToken> tokenList;
        private bool disposed;

        public BraceMatchClassifier(
            ITextBuffer buffer,
            IClassificationType classification,
            IClassificationFormatMapService formatMapService = null,
            IClassificationTypeRegistryService registry = null)
        {
            this.buffer = buffer;
            this.classification = classification;
            this.formatMapService = formatMapService;
            // When found, the shell brace-matching type supplies the highlight colour if no custom
            // colour is set.
            this.shellBraceType = ResolveShellBraceType(registry);
            dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            debounce = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher);
            debounce.Interval = TimeSpan.FromMilliseconds(DebounceMilliseconds);
            debounce.Tick += OnDebounceTick;

            attach = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher);
            attach.Interval = TimeSpan.FromMilliseconds(AttachIntervalMilliseconds);
            attach.Tick += OnAttachTick;
            // Polling starts at once, since the buffer's view is found later through
            // SqlEditorServices rather than passed in.
            attach.Start();

            buffer.Changed += OnBufferChanged;
            ColorSettingsRuntime.Changed += OnColorSettingsChanged;
        }

        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        /// <summary>
        /// Returns only the stored spans that intersect the request, and only when they were built
        /// on the request's snapshot; any other snapshot gets an empty list until Apply catches up.
        /// It also restarts attach polling when no view is held.
        /// </summary>
        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            if (disposed) return new List<ClassificationSpan>();
            EnsureViewAttach();
            // Locals keep this call on a single list even if Apply replaces the fields meanwhile.
            List<ClassificationSpan> current = spans;
            ITextSnapshot currentSnapshot = spanSnapshot;
            if (current == null || current.Count == 0 || currentSnapshot == null) return new List<ClassificationSpan>();
            if (currentSnapshot != span.Snapshot) return new List<ClassificationSpan>();
            List<ClassificationSpan> result = new List<ClassificationSpan>(2);
            foreach (ClassificationSpan item in current)
                if (item.Span.IntersectsWith(span)) result.Add(item);
            return result;
        }

        /// <summary>
        /// Tries the rectangle variant first, then the plain name. A lookup that throws counts as
        /// not found, and a null result leaves ApplyThemeColor to use the palette brush.
        /// </summary>
        private static IClassificationType ResolveShellBraceType(IClassificationTypeRegistryService registry)
        {
            if (registry == null) return null;
            string[] names = { "brace matching (rectangle)", "brace matching" };
            foreach (string name in names)
            {
                try
                {
                    IClassificationType item = registry.GetClassificationType(name);
                    if (item != null) return item;
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Each tick asks SqlEditorServices for the buffer's view. After 40 misses polling stops,
        /// and a later restart must wait out the backoff. On success it hooks caret and close
        /// events, refreshes the palette and theme colour and schedules a first analysis.
        /// </summary>
        private void OnAttachTick(object sender, EventArgs e)
        {
            // Once attached or disposed, the timer has nothing left to do.
            if (disposed || view != null) { attach.Stop(); return; }
            attachAttempts++;
            if (attachAttempts > AttachAttemptsBeforeBackoff)
            {
                attach.Stop();
                attachRetryAfterUtc = DateTime.UtcNow + AttachBackoff;
                return;
            }
            ITextView candidate;
            if (!SqlEditorServices.TryGetView(buffer, out candidate) || candidate == null) return;
            view = candidate;
            attachAttempts = 0;
            attach.Stop();
            view.Caret.PositionChanged += OnCaretPositionChanged;
            view.Closed += OnViewClosed;
            BraceMatchPalette.Invalidate();
            SubscribeTheme();
            ApplyThemeColor();
            Schedule();
        }

        /// <summary>
        /// Restarts polling with a fresh count when no view is held, the timer is idle and any
        /// backoff has passed. It is called from GetClassificationSpans, Schedule and Analyze, so
        /// activity in the buffer retries attachment.
        /// </summary>
        private void EnsureViewAttach()
        {
            if (disposed || view != null || attach.IsEnabled) return;
            if (DateTime.UtcNow < attachRetryAfterUtc) return;
            attachAttempts = 0;
            attach.Start();
        }

        private void Schedule()
        {
            if (disposed) return;
            EnsureViewAttach();
            // Stop then Start resets the interval, so the tick fires 60 ms after the last call.
            debounce.Stop();
            debounce.Start();
        }

        private void OnDebounceTick(object sender, EventArgs e)
        {
            // The timer is used as a one-shot and only restarts through Schedule.
            debounce.Stop();
            Analyze();
        }

        /// <summary>
        /// Runs on the dispatcher. It captures the current snapshot and caret, returns when both
        /// equal the last analysis, then matches on a worker task and posts the pair and its
        /// request id back to Apply.
        /// </summary>
        private void Analyze()
        {
            if (disposed) return;
            ITextSnapshot snapshot = buffer.CurrentSnapshot;
            ITextView currentView = view;
            if (snapshot == null || currentView == null) { EnsureViewAttach(); return; }
            int caret;
            // Reading the caret can throw; the analysis is then skipped with lastVersion
            // unchanged, so a later tick tries again.
            try { caret = currentView.Caret.Position.BufferPosition.Position; }
            catch (Exception) { return; }
            // Example: if the caret moves from 10 to 11 within one version, the caret differs and
            // analysis runs; a second tick with both unchanged returns here.
            if (snapshot.Version.VersionNumber == lastVersion && caret == lastCaret) return;
            lastVersion = snapshot.Version.VersionNumber;
            lastCaret = caret;
            // The id is taken before the task starts, so any later Analyze, close or dispose makes
            // this result stale.
            int id = Interlocked.Increment(ref requestId);

            System.Threading.Tasks.Task.Run(() =>
            {
                SqlBracketPair pair = default;
                bool found = false;
                try
                {
                    if (disposed) return;
                    found = SqlBracketMatcher.TryFind(ParenthesesFor(snapshot), caret, out pair);
                }
                catch (Exception) { found = false; }
                // A missed match or an exception still posts a result, so the stored spans can
                // follow this snapshot even when no pair is found.
                if (!found) pair = new SqlBracketPair { OpenStart = -1, CloseStart = -1 };
                try
                {
                    // Posted to the dispatcher so span state and the ClassificationChanged event
                    // are handled on the thread that built the classifier.
                    dispatcher.BeginInvoke((Action)(() => Apply(id, snapshot, pair)));
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Returns the single-character ( and ) punctuation tokens of the snapshot, cached by
        /// version so repeated caret moves within one version tokenize only once. The lock covers
        /// only the cache read and the cache write, so two tasks on a new version may both
        /// tokenize, and the last write wins.
        /// </summary>
        private List<MSSQLTool.Model.SqlToken> ParenthesesFor(ITextSnapshot snapshot)
        {
            lock (tokenGate)
                if (tokenSnapshot != null && tokenSnapshot.Version.VersionNumber == snapshot.Version.VersionNumber) return tokenList;
            List<MSSQLTool.Model.SqlToken> parentheses = new List<MSSQLTool.Model.SqlToken>();
            foreach (MSSQLTool.Model.SqlToken token in MSSQLTool.Model.SqlTokenizer.Tokenize(snapshot.GetText()))
                if (token.Kind == MSSQLTool.Model.SqlTokenKind.Punctuation && token.Length == 1 && (token.Text == "(" || token.Text == ")")) parentheses.Add(token);
            lock (tokenGate) { tokenSnapshot = snapshot; tokenList = parentheses; }
            return parentheses;
        }

        /// <summary>
        /// Discards a result whose id is not the latest or whose snapshot is no longer current. It
        /// builds zero or two one-character spans and returns early if they equal the stored ones
        /// on the same snapshot. Otherwise it swaps them in and raises ClassificationChanged over
        /// the range that covers both old and new spans.
        /// </summary>
        private void Apply(int id, ITextSnapshot snapshot, SqlBracketPair pair)
        {
            if (disposed || id != Volatile.Read(ref requestId)) return;
            if (snapshot != buffer.CurrentSnapshot) return;
            List<ClassificationSpan> next = new List<ClassificationSpan>(2);
            // Both positions are checked against the snapshot length so each one-character span
            // fits; with the feature off no spans are built, which clears any highlight.
            if (BraceMatchPalette.IsFeatureEnabled && pair.IsValid && pair.CloseStart < snapshot.Length && pair.OpenStart < snapshot.Length)
            {
                next.Add(new ClassificationSpan(new SnapshotSpan(snapshot, pair.OpenStart, 1), classification));
                next.Add(new ClassificationSpan(new SnapshotSpan(snapshot, pair.CloseStart, 1), classification));
            }
            // SameSpans compares positions only, so an unchanged pair raises no event.
            if (spanSnapshot == snapshot && SameSpans(spans, next)) return;
            // Computed before the fields are overwritten, because it needs the old spans and their
            // snapshot.
            SnapshotSpan changed = ChangedSpan(spanSnapshot, spans, snapshot, next);
            spans = next;
            spanSnapshot = snapshot;
            LogBraceMatch(snapshot, pair);
            ClassificationChanged?.Invoke(this, new ClassificationChangedEventArgs(changed));
        }

        private void LogBraceMatch(ITextSnapshot snapshot, SqlBracketPair pair)
        {
            try
            {
                if (!ModuleLogSettings.IsEnabled(LogModule.Highlight)) return;
                if (!pair.IsValid) { MSSQLToolPackage._logger?.Info("brace match cleared caret=" + lastCaret + " color=" + ColorText()); return; }
                // Covers the pair inclusively but never runs past the snapshot end; for example,
                // open 5 and close 12 give 8 characters.
                int contentLength = Math.Min(pair.CloseStart - pair.OpenStart + 1, snapshot.Length - pair.OpenStart);
                string content = snapshot.GetText(pair.OpenStart, contentLength).Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
                // Long content is cut to 80 characters plus an ellipsis.
                if (content.Length > 80) content = content.Substring(0, 80) + "…";
                MSSQLToolPackage._logger?.Info("brace match caret=" + lastCaret + " pair=(" + pair.OpenStart + "," + pair.CloseStart + ") content='" + content + "' color=" + ColorText());
            }
            catch (Exception) { }
        }

        private string ColorText()
        {
            Color color = appliedColor ?? BraceMatchPalette.Block;
            // Hex RGB without alpha; for example, R=255, G=128, B=0 gives #FF8000.
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        /// <summary>
        /// Returns one span in the new snapshot that covers every old span, translated forward, and
        /// every new span; if translation throws, the whole snapshot is reported. Example: old
        /// spans at 3 and 9 and new ones at 4 and 20 give start 3 and end 21, a span of length 18.
        /// </summary>
        private static SnapshotSpan ChangedSpan(ITextSnapshot previousSnapshot, List<ClassificationSpan> previous, ITextSnapshot snapshot, List<ClassificationSpan> next)
        {
            int start = int.MaxValue;
            int end = -1;
            if (previousSnapshot != null && previous != null)
                foreach (ClassificationSpan item in previous)
                {
                    SnapshotSpan previousSpan;
                    try { previousSpan = item.Span.TranslateTo(snapshot, SpanTrackingMode.EdgeInclusive); }
                    catch (Exception) { return new SnapshotSpan(snapshot, 0, snapshot.Length); }
                    if (previousSpan.Start.Position < start) start = previousSpan.Start.Position;
                    if (previousSpan.End.Position > end) end = previousSpan.End.Position;
                }
            foreach (ClassificationSpan item in next)
            {
                if (item.Span.Start.Position < start) start = item.Span.Start.Position;
                if (item.Span.End.Position > end) end = item.Span.End.Position;
            }
            // With no spans on either side, start stays at int.MaxValue and end at -1; the result
            // is then an empty span clamped to the snapshot length.
            if (end <= start) return new SnapshotSpan(snapshot, Math.Min(Math.Max(start, 0), snapshot.Length), 0);
            return new SnapshotSpan(snapshot, start, Math.Min(end, snapshot.Length) - start);
        }

        /// <summary>
        /// Compares only start and length, pairwise and in order. Classification types are ignored,
        /// and two null lists count as equal.
        /// </summary>
        private static bool SameSpans(List<ClassificationSpan> left, List<ClassificationSpan> right)
        {
            if (left == null || right == null) return ReferenceEquals(left, right);
            if (left.Count != right.Count) return false;
            for (int index = 0; index < left.Count; index++)
            {
                if (left[index].Span.Start != right[index].Span.Start) return false;
                if (left[index].Span.Length != right[index].Span.Length) return false;
            }
            return true;
        }

        private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e) { Schedule(); }

        /// <summary>
        /// The flag is set before subscribing, so repeated attach cycles never add the handler
        /// twice, even if the subscription throws.
        /// </summary>
        private void SubscribeTheme()
        {
            if (themeSubscribed) return;
            themeSubscribed = true;
            try { VSColorTheme.ThemeChanged += OnThemeChanged; }
            catch (Exception) { }
        }

        private void OnThemeChanged(ThemeChangedEventArgs e)
        {
            BraceMatchPalette.Invalidate();
            ApplyThemeColor();
        }

        /// <summary>
        /// The handler checks the thread and runs the refresh directly on the dispatcher or posts
        /// it there. Resetting lastVersion and lastCaret forces the scheduled analysis to run even
        /// when text and caret are unchanged, so new settings show at once.
        /// </summary>
        private void OnColorSettingsChanged(object sender, EventArgs e)
        {
            try
            {
                if (disposed) return;
                Action refresh = () =>
                {
                    BraceMatchPalette.Invalidate();
                    ApplyThemeColor();
                    lastVersion = -1;
                    lastCaret = -1;
                    ClearSpansWhenDisabled();
                    Schedule();
                };
                if (dispatcher.CheckAccess()) refresh();
                else dispatcher.BeginInvoke(refresh);
            }
            catch (Exception error) { FeatureDiagnostics.Report("SQL Highlight", "The parenthesis colour could not be refreshed", error); }
        }

        /// <summary>
        /// Picks the highlight background in priority order: transparent when the feature is off,
        /// then a frozen brush of the custom colour, then the shell brace-matching background if
        /// IsVisible accepts it, and finally the palette brush. The format map is fetched once a
        /// view exists and is then cached.
        /// </summary>
        private void ApplyThemeColor()
        {
            if (disposed) return;
            try
            {
                if (formatMap == null)
                {
                    if (formatMapService == null || view == null) return;
                    formatMap = formatMapService.GetClassificationFormatMap(view);
                }
                if (formatMap == null) return;

                TextFormattingRunProperties properties = formatMap.GetTextProperties(classification);
                Brush brush = null;
                if (!BraceMatchPalette.IsFeatureEnabled)
                {
                    brush = BraceMatchPalette.CreateTransparentBrush();
                }
                else if (BraceMatchPalette.TryGetCustomColor(out Color custom))
                {
                    SolidColorBrush fixedBrush = new SolidColorBrush(custom);
                    // Freezing makes the brush immutable, which lets it be shared across threads.
                    fixedBrush.Freeze();
                    brush = fixedBrush;
                }
                else if (shellBraceType != null)
                {
                    try
                    {
                        TextFormattingRunProperties shellBrace = formatMap.GetTextProperties(shellBraceType);
                        if (shellBrace != null && IsVisible(shellBrace.BackgroundBrush))
                            brush = shellBrace.BackgroundBrush;
                    }
                    catch (Exception) { }
                }
                if (brush == null) brush = BraceMatchPalette.CreateBrush();

                SolidColorBrush solidAppliedBrush = brush as SolidColorBrush;
                // A non-solid brush leaves appliedColor null.
                appliedColor = solidAppliedBrush?.Color;
                formatMap.SetTextProperties(classification, properties.SetBackgroundBrush(brush));
            }
            catch (Exception error) { FeatureDiagnostics.Report("SQL Highlight", "The brace-matching colour could not be applied", error); }
        }

        /// <summary>
        /// A brush counts as visible when it is solid, has an alpha of at least 32, and differs
        /// from a solid view background by a summed RGB distance of at least 48. Example: a
        /// background of (30,30,30) and a brace colour of (50,50,40) differ by 20+20+10 = 50, which
        /// passes. A view background that is not solid skips the contrast test.
        /// </summary>
        private bool IsVisible(Brush brush)
        {
            SolidColorBrush solid = brush as SolidColorBrush;
            if (solid == null || solid.Color.A < 32) return false;
            IWpfTextView wpfView = view as IWpfTextView;
            SolidColorBrush viewBrush = wpfView?.Background as SolidColorBrush;
            if (viewBrush == null) return true;
            Color brace = solid.Color, background = viewBrush.Color;
            return Math.Abs(brace.R - background.R) + Math.Abs(brace.G - background.G) + Math.Abs(brace.B - background.B) >= 48;
        }

        /// <summary>
        /// Acts only when the feature is off and spans are showing: it empties them at once and
        /// reports the range they covered.
        /// </summary>
        private void ClearSpansWhenDisabled()
        {
            if (BraceMatchPalette.IsFeatureEnabled) return;
            if (spans == null || spans.Count == 0) return;
            ITextSnapshot snapshot = buffer.CurrentSnapshot;
            if (snapshot == null) return;
            SnapshotSpan changed = ChangedSpan(spanSnapshot, spans, snapshot, new List<ClassificationSpan>(2));
            spans = new List<ClassificationSpan>();
            spanSnapshot = snapshot;
            ClassificationChanged?.Invoke(this, new ClassificationChangedEventArgs(changed));
        }

        private void OnBufferChanged(object sender, TextContentChangedEventArgs e) { Schedule(); }

        /// <summary>
        /// Detaches from the closing view and resets state so a later view for the same buffer
        /// starts fresh. Bumping requestId drops any in-flight result, and the backoff delays
        /// re-attachment.
        /// </summary>
        private void OnViewClosed(object sender, EventArgs e)
        {
            if (view == null) return;
            view.Caret.PositionChanged -= OnCaretPositionChanged;
            view.Closed -= OnViewClosed;
            view = null;
            debounce.Stop();
            attach.Stop();
            attachRetryAfterUtc = DateTime.UtcNow + AttachBackoff;
            lastVersion = -1;
            lastCaret = -1;
            Interlocked.Increment(ref requestId);
            spans = new List<ClassificationSpan>();
            spanSnapshot = null;
        }

        /// <summary>
        /// Repeated calls do nothing. Bumping requestId makes any queued Apply return early, and
        /// every event and timer handler is removed so no further callbacks arrive.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Interlocked.Increment(ref requestId);
            if (themeSubscribed)
            {
                try { VSColorTheme.ThemeChanged -= OnThemeChanged; }
                catch (Exception) { }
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
            }
            spans = new List<ClassificationSpan>();
        }
    }
}
