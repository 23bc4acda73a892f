/*
 * Shows SQL completion diagnostics snapshots and captures new ones on demand. Loading or becoming
 * visible registers one handler with CompletionDebugStore and renders the latest report at once.
 * Reports published later are moved onto the UI thread and split into the parse, data-source,
 * summary, grid and status fields. A refresh cancels any earlier capture, captures from the active
 * view and publishes the result to the store instead of rendering it directly. The last rendered
 * report feeds the copy buttons, and Dispose unsubscribes, cancels the pending capture and
 * releases the theme controller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MSSQLTool.Completion;
using Microsoft.VisualStudio.Shell;

namespace MSSQLTool
{
    /// <summary>
    /// Diagnostics window for the SQL completion pipeline. It shows each snapshot published
    /// through <see cref="CompletionDebugStore"/> and can capture one from the active editor on demand.
    /// </summary>
    public partial class CompletionDebugWindowControl : UserControl, IDisposable
    {
        private readonly ToolWindowThemeController themeController;
        /// <summary>
        /// The same delegate instance is passed to both CompletionDebugStore.Subscribe and
        /// CompletionDebugStore.Unsubscribe.
        /// </summary>
        private readonly Action<CompletionDebugReport> reportHandler;
        /// <summary>
        /// Token source of the newest refresh; each new refresh cancels it and replaces it.
        /// </summary>
        private CancellationTokenSource captureCancellation;
        /// <summary>
        /// Loaded and IsVisibleChanged can both call Subscribe, so this flag keeps the handler from
        /// being registered twice.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// The last report that Render accepted; both copy buttons read it.
        /// </summary>
        private CompletionDebugReport currentReport;

        public CompletionDebugWindowControl()
        {
            this.InitializeComponent();
            this.themeController = new ToolWindowThemeController(this, () => ToolWindowThemeResources.ApplySharedTheme(this));
            this.reportHandler = OnReportPublished;
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
            this.IsVisibleChanged += OnIsVisibleChanged;

            this.FollowCheckBox.IsChecked = CompletionDebugStore.Follow;
            // Render returns early on null, so this text stays until the store actually supplies a
            // report.
            this.ShowPlaceholder();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            Subscribe();
            RefreshAsync();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Unsubscribe();
            // Unloading only cancels the capture; the token source is disposed in Dispose.
            captureCancellation?.Cancel();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Only becoming visible does work here; hiding the window leaves the subscription in
            // place.
            if (IsVisible)
            {
                Subscribe();
                RefreshAsync();
            }
        }

        private void Subscribe()
        {
            if (subscribed) return;
            CompletionDebugStore.Subscribe(reportHandler);
            subscribed = true;
            // Rendering the stored latest report right away means a reopened window shows the last
            // snapshot before any refresh finishes.
            Render(CompletionDebugStore.Latest);
        }

        private void Unsubscribe()
        {
            if (!subscribed) return;
            CompletionDebugStore.Unsubscribe(reportHandler);
            subscribed = false;
        }

        private void OnReportPublished(CompletionDebugReport report)
        {
            if (report == null) return;
            // Reports can be published from any thread, so off-UI calls are posted asynchronously
            // to the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Render(report)));
            }
            else
            {
                Render(report);
            }
        }

        private void Render(CompletionDebugReport report)
        {
            if (report == null) return;
            try
            {
                // This is assigned before the sections are built, so the copy buttons use this
                // report even if a later step throws.
                currentReport = report;
                ParseText.Text = CompletionDebugText.BuildParseSection(report);
                DataSourceText.Text = CompletionDebugText.BuildDataSourceSection(report);
                ItemsGrid.ItemsSource = report.Items;
                // The detail pane belonged to a row of the previous item list, so it is cleared.
                ItemDetailText.Text = string.Empty;

                SummaryText.Text = BuildSummary(report);

                // A report taken at 14:03:07 that ran for 12 ms gives "14:03:07 · origin · 12 ms",
                // and a non-blank note is appended after a further separator.
                string status = LocalizationManager.Format(
                    "{0} · {1} · {2} ms",
                    report.TimestampLocal.ToString("HH:mm:ss"),
                    report.OriginText,
                    report.ElapsedMilliseconds);
                if (!string.IsNullOrWhiteSpace(report.Note)) status = $"{status} · {report.Note}";
                StatusText.Text = status;
            }
            catch (Exception ex)
            {
                // A failure while rendering is shown in the status line, so it does not escape
                // into the dispatcher.
                StatusText.Text = LocalizationManager.T("could not render the snapshot") + ": " + ex.Message;
            }
        }

        private static string BuildSummary(CompletionDebugReport report)
        {
            // Missing clause or scope key values print as "-". Pipes in the scope key print as
            // slashes, so "srv|db" shows as "srv/db".
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>
            {
                LocalizationManager.Format("caret {0}:{1}", report.CaretLine, report.CaretColumn),
                LocalizationManager.Format("context {0}", report.ContextKind),
                LocalizationManager.Format("clause {0}", string.IsNullOrEmpty(report.EnclosingClause) ? "-" : report.EnclosingClause),
                LocalizationManager.Format("prefix '{0}' qualifier '{1}'", report.Prefix, report.Qualifier),
                LocalizationManager.Format("candidates {0} → shown {1}", report.CandidateCount, report.VisibleCount),
                LocalizationManager.Format("snapshot {0} ({1} objects)",
                    string.IsNullOrEmpty(report.MetadataScopeKey) ? "-" : report.MetadataScopeKey.Replace('|', '/'),
                    report.MetadataObjects),
            };
            if (!string.IsNullOrEmpty(report.TargetObject))
            {
                parts.Add(LocalizationManager.Format("target '{0}'", report.TargetObject));
            }
            // A summary with zero visible items states outright that nothing matched, even when
            // candidates existed.
            if (report.VisibleCount == 0)
            {
                parts.Add(LocalizationManager.T("no suggestion matched"));
            }
            return string.Join(" · ", parts);
        }

        private void ShowPlaceholder()
        {
            SummaryText.Text = LocalizationManager.T(
                "Open a connected query window, place the caret, then press Refresh or type to see a snapshot.");
            ParseText.Text = LocalizationManager.T("No snapshot yet.");
        }

        /// <summary>
        /// It is async void so that event handlers can start it without awaiting. Failures inside
        /// the try block are reported in the status line.
        /// </summary>
        private async void RefreshAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // Cancelling the previous source makes an older capture that is still running drop its
            // result at the check after the await.
            captureCancellation?.Cancel();
            CancellationTokenSource cancellation = new CancellationTokenSource();
            captureCancellation = cancellation;

            Microsoft.VisualStudio.TextManager.Interop.IVsTextView view = CompletionDebugCapture.GetActiveView();
            if (view == null)
            {
                StatusText.Text = LocalizationManager.T("no active SQL editor");
                // The new token source stays current here even though no capture was started.
                return;
            }

            StatusText.Text = LocalizationManager.T("Analyzing…");
            try
            {
                CompletionDebugReport report = await CompletionDebugCapture.CaptureAsync(
                    view,
                    CompletionDebugOrigin.Manual,
                    cancellation.Token).ConfigureAwait(true);
                // A newer refresh or an unload may have cancelled this capture while it ran, so a
                // stale result is discarded.
                if (cancellation.IsCancellationRequested) return;
                if (report == null)
                {
                    StatusText.Text = LocalizationManager.T("could not read the active editor");
                    return;
                }
                // The result is not rendered here; it reaches the store with force set.
                CompletionDebugStore.Publish(report, force: true);
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer refresh.
            }
            catch (ObjectDisposedException)
            {
                // The package was unloaded while the snapshot was running.
            }
            catch (Exception ex)
            {
                StatusText.Text = LocalizationManager.T("analysis failed") + ": " + ex.Message;
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshAsync();
        }

        private void Follow_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate (null) state counts as false.
            CompletionDebugStore.Follow = FollowCheckBox.IsChecked == true;
        }

        private void CopyAgent_Click(object sender, RoutedEventArgs e)
        {
            if (currentReport == null)
            {
                StatusText.Text = LocalizationManager.T("nothing to copy yet");
                return;
            }
            CopyToClipboard(currentReport.BuildAgentPrompt(), LocalizationManager.T("report copied for the agent"));
        }

        private void CopyText_Click(object sender, RoutedEventArgs e)
        {
            if (currentReport == null)
            {
                StatusText.Text = LocalizationManager.T("nothing to copy yet");
                return;
            }
            CopyToClipboard(currentReport.BuildPlainText(), LocalizationManager.T("report copied as plain text"));
        }

        private void CopyToClipboard(string text, string successMessage)
        {
            // An empty result from the report builders gets the same message as having no report.
            if (string.IsNullOrEmpty(text))
            {
                StatusText.Text = LocalizationManager.T("nothing to copy yet");
                return;
            }
            try
            {
                // Clipboard.SetText throws when another process holds the clipboard, which is
                // reported instead of propagated.
                Clipboard.SetText(text);
                StatusText.Text = successMessage;
            }
            catch (Exception ex)
            {
                StatusText.Text = LocalizationManager.T("clipboard is busy") + ": " + ex.Message;
            }
        }

        private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, or a row that is not a CompletionDebugItem, empties the detail
            // pane.
            if (!(ItemsGrid.SelectedItem is CompletionDebugItem item))
            {
                ItemDetailText.Text = string.Empty;
                return;
            }
            // With TotalScore 15, Score 10, MatchScore 4 on channel C and UsageBoost 1, the first
            // line reads "total 15 = 10 + 4(C) + 1 · source". The insert text and any description
            // follow on their own lines.
            ItemDetailText.Text =
                LocalizationManager.Format("total {0} = {1} + {2}({3}) + {4} · {5}",
                    item.TotalScore, item.Score, item.MatchScore, item.MatchChannel, item.UsageBoost, item.Source) + Environment.NewLine +
                LocalizationManager.T("insert text") + ": " + item.InsertText +
                (string.IsNullOrWhiteSpace(item.Description) ? string.Empty : Environment.NewLine + item.Description);
        }

        public void Dispose()
        {
            Unsubscribe();
            // The field is nulled before cancelling, so no later code reaches the disposed source.
            // Errors from Cancel or Dispose are ignored so that teardown continues.
            CancellationTokenSource cancellation = captureCancellation;
            captureCancellation = null;
            if (cancellation != null)
            {
                try
                {
                    cancellation.Cancel();
                    cancellation.Dispose();
                }
                catch (Exception)
                {
                }
            }
            // The theme controller is released last, after the subscription and the capture are
            // shut down.
            themeController.Dispose();
        }
    }
}
