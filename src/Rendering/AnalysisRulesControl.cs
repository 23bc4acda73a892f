/*
 * Edits analysis settings through four checkboxes for the global switches and a grid with one row
 * per rule in RuleCatalog.All. Each row holds an enabled tick, a title, a category and a severity
 * choice. LoadFrom turns settings into checkbox states and rows, and Collect turns the grid back
 * into a new settings object. The positions of the five severity choices tie the two together. The
 * constructor loads the settings from SettingsManager, so a new control starts with the saved
 * values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MSSQLTool.Analysis;

namespace MSSQLTool.Rendering
{
    internal sealed class AnalysisRulesControl : UserControl
    {
        private readonly CheckBox enabled;
        private readonly CheckBox squiggles;
        private readonly CheckBox infoSquiggles;
        private readonly CheckBox hover;
        private readonly DataGridView grid;
        /// <summary>
        /// Each index has a meaning: 0 Default, 1 Error, 2 Warning, 3 Info, 4 Off, shared by
        /// IndexOfSeverity and Collect. The combo cells hold these localized strings and Collect
        /// finds them by text, so reordering this array changes what is saved.
        /// </summary>
        private readonly string[] severityChoices = new string[] { LocalizationManager.T("Default"), LocalizationManager.T("Error"), LocalizationManager.T("Warning"), LocalizationManager.T("Info"), LocalizationManager.T("Off") };
        /// <summary>
        /// Holds the settings last given to LoadFrom. The initializer only supplies the checkboxes'
        /// initial states before the constructor's LoadFrom call.
        /// </summary>
        private AnalysisSettings working = new AnalysisSettings();

        public AnalysisRulesControl(bool showEditorOptions = true)
        {
            Dock = DockStyle.Fill;
            Font = SystemFonts.MessageBoxFont;

            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 6, 8, 0), WrapContents = false, AutoSize = false };
            enabled = new CheckBox { Text = LocalizationManager.T("Enable code analysis"), AutoSize = true, Checked = working.enabled, Margin = new Padding(0, 4, 20, 0) };
            squiggles = new CheckBox { Text = LocalizationManager.T("Show squiggles in the editor"), AutoSize = true, Checked = working.showSquiggles, Margin = new Padding(0, 4, 20, 0) };
            infoSquiggles = new CheckBox { Text = LocalizationManager.T("Show squiggles for Info findings"), AutoSize = true, Checked = working.showInfoSquiggles, Margin = new Padding(0, 4, 20, 0) };
            hover = new CheckBox { Text = LocalizationManager.T("Show hover explanations"), AutoSize = true, Checked = working.showHover, Margin = new Padding(0, 4, 0, 0) };
            toolbar.Controls.Add(enabled);
            toolbar.Controls.Add(squiggles);
            toolbar.Controls.Add(infoSquiggles);
            toolbar.Controls.Add(hover);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = LocalizationManager.T("Enabled"), FillWeight = 12, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Rule", HeaderText = LocalizationManager.T("Rule"), FillWeight = 56, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Category", HeaderText = LocalizationManager.T("Category"), FillWeight = 14, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Severity", HeaderText = LocalizationManager.T("Severity"), FillWeight = 18, FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox, SortMode = DataGridViewColumnSortMode.NotSortable, DataSource = severityChoices });

            Controls.Add(grid);
            Controls.Add(toolbar);
            // With the toolbar hidden the four checkboxes can't be changed, yet Collect still
            // reads them, so they keep whatever LoadFrom set.
            toolbar.Visible = showEditorOptions;

            grid.CurrentCellDirtyStateChanged += (_, __) =>
            {
                // Checkbox clicks are committed at once, so the cell value becomes the new bool
                // rather than staying a pending edit.
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Grid data errors, such as a combo cell value missing from severityChoices, are
            // swallowed instead of raised as exceptions.
            grid.DataError += (_, e) => { e.ThrowException = false; };
            LoadFrom(SettingsManager.GetAnalysisSettings());
        }

        public void LoadFrom(AnalysisSettings settings)
        {
            working = settings ?? new AnalysisSettings();
            enabled.Checked = working.enabled;
            squiggles.Checked = working.showSquiggles;
            infoSquiggles.Checked = working.showInfoSquiggles;
            hover.Checked = working.showHover;
            grid.Rows.Clear();
            foreach (var rule in RuleCatalog.All)
            {
                // A rule's tick is on unless its entry says "off", and an off-by-default rule is
                // ticked only when it has a severity entry. For a rule off by default: no entry
                // leaves it unticked, "warning" ticks it and "off" leaves it unticked.
                bool active = !working.IsRuleDisabled(rule.Id) && (rule.EnabledByDefault || working.SeverityOverride(rule.Id).HasValue);
                string title = (LocalizationManager.IsChinese ? rule.TitleZh : rule.TitleEn) + "  (" + rule.Id + ")";
                // Cell values are passed in column order: tick, title with id, localized category,
                // severity text.
                int index = grid.Rows.Add(active, title, LocalizationManager.T(rule.Category), severityChoices[IndexOfSeverity(rule, working)]);
                // The rule is kept in the row's Tag so Collect can map the row back to its id.
                grid.Rows[index].Tag = rule;
            }
        }

        public void RestoreDefaults()
        {
            // Only reloads the grid from a fresh settings object with an empty map. Nothing is
            // saved here.
            LoadFrom(new AnalysisSettings());
        }

        public AnalysisSettings Collect()
        {
            // Commits any open combo edit so its chosen value is read below.
            grid.EndEdit();
            var result = new AnalysisSettings
            {
                enabled = enabled.Checked,
                showSquiggles = squiggles.Checked,
                showInfoSquiggles = infoSquiggles.Checked,
                showHover = hover.Checked,
                ruleSeverity = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            };
            foreach (DataGridViewRow row in grid.Rows)
            {
                var rule = row.Tag as RuleDefinition;
                if (rule == null) continue;
                // Any cell value other than a bool true counts as unticked.
                bool active = row.Cells["Enabled"].Value is bool && (bool)row.Cells["Enabled"].Value;
                int index = Array.IndexOf(severityChoices, Convert.ToString(row.Cells["Severity"].Value));
                // Text not found among the choices falls back to Default.
                if (index < 0) index = 0;
                // An unticked row or the "Off" choice both save as "off". A ticked rule left at
                // Default gets no entry and falls back to its catalog behaviour, except a rule that
                // is off by default: it saves its default severity, which is what turns it on.
                if (!active || index == 4)
                {
                    // Example: a ticked rule that is off by default, with DefaultSeverity Warning
                    // and the choice Default, saves "warning". Loaded again, IndexOfSeverity sees
                    // Warning, so the row shows Warning rather than Default.
                    result.ruleSeverity[rule.Id] = "off";
                }
                else if (index == 0 && !rule.EnabledByDefault)
                    result.ruleSeverity[rule.Id] = rule.DefaultSeverity.ToString().ToLowerInvariant();
                else if (index == 1)
                    result.ruleSeverity[rule.Id] = "error";
                else if (index == 2)
                    result.ruleSeverity[rule.Id] = "warning";
                else if (index == 3)
                    result.ruleSeverity[rule.Id] = "info";
            }
            // The map is built only from grid rows, so a rule without a row gets no entry.
            return result;
        }

        private static int IndexOfSeverity(RuleDefinition rule, AnalysisSettings settings)
        {
            // Checked before SeverityOverride because that method also returns null for "off",
            // which would otherwise read as Default.
            if (settings.IsRuleDisabled(rule.Id)) return 4;
            var value = settings.SeverityOverride(rule.Id);
            if (!value.HasValue) return 0;
            switch (value.Value)
            {
                case AnalysisSeverity.Error:
                    return 1;
                case AnalysisSeverity.Warning:
                    return 2;
                default:
                    // Info, and any other severity, maps to the Info choice.
                    return 3;
            }
        }
    }
}
