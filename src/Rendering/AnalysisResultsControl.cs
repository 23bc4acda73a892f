/*
 * Shows the findings held by AnalysisResultsBroker in a list, with a summary line and buttons to
 * re-analyze, apply a quick fix and edit rules. The control listens to the broker's static Changed
 * event and redraws on its own UI thread. Render copies the broker's results and analyzed text
 * into current and currentText, which later handlers use for positions. Every re-analysis, whether
 * manual, after rule edits or after a fix, reads the active editor text, runs AnalysisEngine with
 * settings from SettingsManager and publishes the result back to the broker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MSSQLTool.Analysis;
using MSSQLTool.Editor;
using MSSQLTool.Model;

namespace MSSQLTool.Rendering
{
    internal sealed class AnalysisResultsControl : UserControl
    {
        private List<AnalysisDiagnostic> current = new List<AnalysisDiagnostic>();
        /// <summary>
        /// Kept with the results so offsets are turned into lines against the text they were
        /// computed on, even if the editor has changed since.
        /// </summary>
        private string currentText = string.Empty;
        private readonly ListView list;
        private readonly Label summary;
        private readonly Button fixButton;
        private readonly Button refreshButton;
        private readonly Button rulesButton;

        public AnalysisResultsControl()
        {
            Dock = DockStyle.Fill;
            BackColor = SystemColors.Window;
            var top = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(6, 4, 6, 0) };
            refreshButton = new Button { Text = LocalizationManager.T("Re-analyze"), AutoSize = true, Location = new Point(6, 4) };
            fixButton = new Button { Text = LocalizationManager.T("Apply fix"), AutoSize = true, Location = new Point(110, 4) };
            rulesButton = new Button { Text = LocalizationManager.T("Rules"), AutoSize = true, Location = new Point(210, 4) };
            refreshButton.Click += (_, __) => RefreshAnalysis();
            fixButton.Click += (_, __) => ApplySelectedFix();
            rulesButton.Click += (_, __) => EditRules();
            top.Controls.Add(refreshButton);
            top.Controls.Add(fixButton);
            top.Controls.Add(rulesButton);
            summary = new Label { Dock = DockStyle.Top, Height = 24, Padding = new Padding(8, 4, 8, 0), Text = string.Empty };

            list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            list.Columns.Add(LocalizationManager.T("Severity"), 70);
            list.Columns.Add(LocalizationManager.T("Rule"), 180);
            list.Columns.Add(LocalizationManager.T("Message"), 420);
            list.Columns.Add(LocalizationManager.T("Location"), 90);
            list.DoubleClick += (_, __) => NavigateToSelected();
            // Selection changes toggle the fix button, since each finding may or may not have a
            // quick fix.
            list.SelectedIndexChanged += (_, __) => UpdateFixButton();
            Controls.Add(list);
            Controls.Add(summary);
            // Added last so the top panel docks first, the summary label docks below it and the
            // list fills the remaining space.
            Controls.Add(top);

            AnalysisResultsBroker.Changed += OnBrokerChanged;
            Load += (_, __) => Render();
            // The broker's event is static and would keep a reference to this control, so the
            // handler is removed when the control is disposed.
            Disposed += (_, __) => AnalysisResultsBroker.Changed -= OnBrokerChanged;
        }

        private void OnBrokerChanged(object sender, EventArgs e)
        {
            // BeginInvoke needs a window handle. Before the handle exists, the Load handler
            // renders the current broker state, so no update is lost.
            if (!IsHandleCreated) return;
            // Errors from posting, such as a handle destroyed between the check and the call, are
            // ignored.
            try { BeginInvoke(new Action(Render)); } catch (Exception) { }
        }

        private void Render()
        {
            // Null results or text from the broker become an empty list and an empty string, so
            // the rest of Render never sees null.
            current = AnalysisResultsBroker.Results ?? new List<AnalysisDiagnostic>();
            currentText = AnalysisResultsBroker.DocumentText ?? string.Empty;
            AnalysisSettings settings = AnalysisResultsBroker.LastSettings ?? new AnalysisSettings();
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                // Findings are listed by start offset, which puts them in document order.
                foreach (AnalysisDiagnostic diagnostic in current.OrderBy(d => d.Start))
                {
                    int line, column;
                    TextPositions.ToLineColumn(currentText, diagnostic.Start, out line, out column);
                    var item = new ListViewItem(SeverityText(diagnostic.Severity));
                    item.Tag = diagnostic;
                    item.SubItems.Add(AnalysisResultsBroker.RuleTitle(diagnostic.RuleId));
                    item.SubItems.Add(diagnostic.Message);
                    item.SubItems.Add(LocalizationManager.Format("Line {0}", line + 1));
                    item.ForeColor = diagnostic.Severity == AnalysisSeverity.Error ? Color.DarkRed : diagnostic.Severity == AnalysisSeverity.Warning ? Color.FromArgb(156, 101, 0) : SystemColors.ControlText;
                    list.Items.Add(item);
                }
            }
            finally
            {
                list.EndUpdate();
            }
            // Anything neither Error nor Warning is counted as Info: with 5 findings, 1 error and
            // 2 warnings, the summary shows Info 2.
            int errors = current.Count(d => d.Severity == AnalysisSeverity.Error);
            int warnings = current.Count(d => d.Severity == AnalysisSeverity.Warning);
            // The disabled notice takes priority over the counts, whatever results the broker
            // still holds.
            summary.Text = !settings.enabled
                ? LocalizationManager.T("Code analysis is disabled. Enable it in Settings > Code Analysis.")
                : current.Count == 0
                    ? LocalizationManager.T("No problems found.")
                    : string.Format("{0}: {1}   {2}: {3}   {4}: {5}", LocalizationManager.T("Error"), errors, LocalizationManager.T("Warning"), warnings, LocalizationManager.T("Info"), current.Count - errors - warnings);
            // Clearing the items drops the selection, so the fix button state is recomputed.
            UpdateFixButton();
        }

        private void EditRules()
        {
            try
            {
                using (var dialog = new AnalysisRulesWindow())
                {
                    // A cancelled dialog returns without re-analysis. The dialog is disposed
                    // before RefreshAnalysis runs.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                }
                RefreshAnalysis();
            }
            catch (Exception ex)
            {
                FeatureDiagnostics.Report("Code Analysis", "Editing analysis rules failed", ex);
            }
        }

        private void UpdateFixButton()
        {
            AnalysisDiagnostic selected = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as AnalysisDiagnostic : null;
            fixButton.Enabled = QuickFixService.CanFix(selected);
        }

        private void NavigateToSelected()
        {
            if (list.SelectedItems.Count == 0) return;
            var diagnostic = list.SelectedItems[0].Tag as AnalysisDiagnostic;
            if (diagnostic == null) return;
            // Navigation uses currentText rather than the live buffer, matching the text the
            // offsets came from.
            using (IEditorHost host = ActiveEditorLocator.CreateHost())
            {
                if (host == null) return;
                int line, column;
                TextPositions.ToLineColumn(currentText, diagnostic.Start, out line, out column);
                host.TryNavigateTo(line, column);
            }
        }

        private void ApplySelectedFix()
        {
            if (list.SelectedItems.Count == 0) return;
            var diagnostic = list.SelectedItems[0].Tag as AnalysisDiagnostic;
            // The fix button may be stale if the list changed, so fixability is checked again
            // here.
            if (!QuickFixService.CanFix(diagnostic)) return;
            using (IEditorHost host = ActiveEditorLocator.CreateHost())
            {
                if (host == null) return;
                bool applied = QuickFixActions.TryApply(host, currentText, diagnostic);
                summary.Text = applied ? LocalizationManager.T("Fix applied.") : LocalizationManager.T("No automatic fix is available for this rule.");
                // A failed fix leaves the list as it is. The first host is disposed before
                // re-analysis starts.
                if (!applied) return;
            }
            try
            {
                // Re-analyze after the fix so the findings list keeps matching the edited document.
                string text = currentText;
                using (IEditorHost host = ActiveEditorLocator.CreateHost())
                {
                    string refreshed;
                    // The edited text is read from a fresh host. If that read fails, the pre-fix
                    // snapshot is analyzed instead.
                    if (host != null && host.TryReadAllText(out refreshed)) text = refreshed;
                }
                AnalysisSettings settings = SettingsManager.GetAnalysisSettings();
                var results = new AnalysisEngine().Analyze(text, settings, -1);
                AnalysisResultsBroker.Publish("active", text, results, settings);
            }
            catch (Exception ex)
            {
                FeatureDiagnostics.Report("Code Analysis", "Re-analysis after a fix failed", ex);
            }
        }

        private void RefreshAnalysis()
        {
            try
            {
                string text;
                using (IEditorHost host = ActiveEditorLocator.CreateHost())
                {
                    // Without an active editor or readable text, the button does nothing and the
                    // list keeps its previous results.
                    if (host == null || !host.TryReadAllText(out text)) return;
                }
                AnalysisSettings settings = SettingsManager.GetAnalysisSettings();
                var results = new AnalysisEngine().Analyze(text, settings, -1);
                AnalysisResultsBroker.Publish("active", text, results, settings);
            }
            catch (Exception ex)
            {
                FeatureDiagnostics.Report("Code Analysis", "Manual analysis failed", ex);
            }
        }

        private static string SeverityText(AnalysisSeverity severity)
        {
            // Any severity other than Error or Warning is labeled Info, matching how the summary
            // counts them.
            return severity == AnalysisSeverity.Error ? LocalizationManager.T("Error") : severity == AnalysisSeverity.Warning ? LocalizationManager.T("Warning") : LocalizationManager.T("Info");
        }
    }
}
