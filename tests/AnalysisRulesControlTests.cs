/*
 * Checks that rule settings survive a round trip through AnalysisRulesControl when it is hosted in
 * a form, and that ticking an opt-in rule's Enabled cell makes Collect save that rule at its
 * default severity. The tests compare settings by their effective enabled rules and severities,
 * not by the raw dictionaries. Each test runs inside a DataFolder scope, and the shared xUnit
 * collection keeps these tests from running in parallel with others in it.
 */
using System.Linq;
using System.Windows.Forms;
using MSSQLTool.Analysis;
using MSSQLTool.Rendering;
using Xunit;

namespace MSSQLTool.Tests
{
    [Collection(DataFolder.Name)]
    public class AnalysisRulesControlTests
    {
        /// <summary>
        /// Finds a rule's grid row through the RuleDefinition stored in each row's Tag. Single
        /// throws if the control holds other than one grid, or if the rule has other than one row.
        /// </summary>
        private static DataGridViewRow Row(AnalysisRulesControl control, string ruleId)
        {
            var grid = control.Controls.OfType<DataGridView>().Single();
            return grid.Rows.Cast<DataGridViewRow>().Single(r => ((RuleDefinition)r.Tag).Id == ruleId);
        }

        /// <summary>
        /// Flattens settings into 'id=severity' pairs for the enabled rules, so two settings
        /// objects compare by what they turn on, not by the strings they store.
        /// </summary>
        private static string Effective(AnalysisSettings settings)
        {
            return string.Join(",", RuleCatalog.Enabled(settings).Select(rule => rule.Id + "=" + RuleCatalog.SeverityOf(rule, settings)));
        }

        [Fact]
        public void CollectGivesBackWhatLoadFromShowed()
        {
            using (new DataFolder())
            using (var form = new Form())
            {
                var control = new AnalysisRulesControl(showEditorOptions: true);
                form.Controls.Add(control);
                var settings = new AnalysisSettings { showHover = false, showInfoSquiggles = true };
                // The three entries switch one rule off, raise one to error and give the opt-in
                // count-one a severity, so the round trip covers each kind of entry.
                settings.ruleSeverity["nolock-hint"] = "off";
                settings.ruleSeverity["select-star"] = "error";
                settings.ruleSeverity["count-one"] = "warning";

                control.LoadFrom(settings);
                AnalysisSettings collected = control.Collect();

                Assert.Equal(new[] { false, true }, new[] { collected.showHover, collected.showInfoSquiggles });
                Assert.Equal(Effective(settings), Effective(collected));
            }
        }

        [Fact]
        public void OptInRuleTickedAtDefaultSeverityIsSavedOn()
        {
            using (new DataFolder())
            using (var form = new Form())
            {
                var control = new AnalysisRulesControl(showEditorOptions: true);
                form.Controls.Add(control);
                // count-one is left out of RuleCatalog.Enabled(null), so only the ticked cell can
                // make Collect enable it, and its severity stays at the default Info.
                Row(control, "count-one").Cells["Enabled"].Value = true;

                AnalysisSettings collected = control.Collect();

                Assert.Contains(RuleCatalog.Enabled(collected), rule => rule.Id == "count-one");
                Assert.Equal(AnalysisSeverity.Info, RuleCatalog.SeverityOf(RuleCatalog.Find("count-one"), collected));
            }
        }
    }
}
