/*
 * Shows the analysis rules control as a Tools > Options page and writes its values back through
 * SettingsManager. The control is built on first access to Window, and loading and saving do
 * nothing until then. Once it exists, loading refills it from stored settings, and both Apply and
 * SaveSettingsToStorage collect its values and save them. A failed save is reported to
 * FeatureDiagnostics.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using MSSQLTool.Rendering;

namespace MSSQLTool.Modules
{
    public sealed class AnalysisOptionsPage : DialogPage
    {
        private AnalysisRulesControl control;

        protected override IWin32Window Window
        {
            // The control is created once and reused after that, so its state lasts for the life
            // of the page; until this runs, control stays null.
            get { return control ?? (control = new AnalysisRulesControl(showEditorOptions: true)); }
        }

        public override void LoadSettingsFromStorage()
        {
            base.LoadSettingsFromStorage();
            if (control != null)
            {
                control.LoadFrom(SettingsManager.GetAnalysisSettings());
            }
        }

        protected override void OnApply(PageApplyEventArgs e)
        {
            // Only an Apply outcome saves here; other apply behaviors go straight to the base
            // handler.
            if (e.ApplyBehavior == ApplyKind.Apply)
            {
                Save();
            }
            base.OnApply(e);
        }

        public override void SaveSettingsToStorage()
        {
            base.SaveSettingsToStorage();
            Save();
        }

        private void Save()
        {
            if (control == null)
            {
                return;
            }
            try
            {
                if (!SettingsManager.SaveAnalysisSettings(control.Collect()))
                {
                    FeatureDiagnostics.Report("Code Analysis", "Saving analysis settings from Tools > Options failed", null);
                }
            }
            catch (Exception ex)
            {
                FeatureDiagnostics.Report("Code Analysis", "Saving analysis settings from Tools > Options failed", ex);
            }
        }
    }
}
