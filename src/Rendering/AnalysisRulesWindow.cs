/*
 * Shows the analysis rules control in a standalone resizable dialog with OK, Cancel and Restore
 * defaults. Restore defaults only resets the values shown in the control. Nothing is stored until
 * the form closes with DialogResult.OK, and then OnFormClosing collects and saves the settings. A
 * save that fails or throws cancels the close, so the edits stay on screen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MSSQLTool.Rendering
{
    /// <summary>
    /// The same settings page the options dialog hosts, wrapped with OK/Cancel/Restore defaults.
    /// </summary>
    internal sealed class AnalysisRulesWindow : Form
    {
        private readonly AnalysisRulesControl control;

        public AnalysisRulesWindow()
        {
            Text = LocalizationManager.T("Code analysis rules");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(780, 540);
            MinimumSize = new Size(580, 380);
            Font = SystemFonts.MessageBoxFont;
            control = new AnalysisRulesControl(showEditorOptions: true);
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(10, 8, 10, 8) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 88, Dock = DockStyle.Right };
            Button cancel = new Button { Text = LocalizationManager.T("Cancel"), DialogResult = DialogResult.Cancel, Width = 88, Dock = DockStyle.Right, Margin = new Padding(8, 0, 0, 0) };
            Button defaults = new Button { Text = LocalizationManager.T("Restore defaults"), Width = 120, Dock = DockStyle.Left };
            // This resets only the on-screen values; pressing Cancel afterwards still discards
            // them, because nothing is saved before OK.
            defaults.Click += delegate { control.RestoreDefaults(); };
            Label note = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = SystemColors.GrayText,
                Text = LocalizationManager.T("Changes apply to the next analysis.")
            };
            footer.Controls.Add(ok);
            footer.Controls.Add(cancel);
            footer.Controls.Add(defaults);
            footer.Controls.Add(note);
            Controls.Add(control);
            Controls.Add(footer);
            // Enter and Esc map to OK and Cancel. Both close the form through their DialogResult,
            // which OnFormClosing then checks.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Closing by Cancel, Esc or the title bar leaves a result other than OK, so those
            // paths save nothing.
            if (DialogResult != DialogResult.OK)
            {
                return;
            }
            try
            {
                if (!SettingsManager.SaveAnalysisSettings(control.Collect()))
                {
                    // Keep the dialog open so the settings are not silently discarded.
                    e.Cancel = true;
                    MessageBox.Show(this, LocalizationManager.T("The settings could not be saved."),
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                // Unlike a false return, an exception shows no message box: the close is still
                // cancelled and the error goes to FeatureDiagnostics.
                FeatureDiagnostics.Report("Code Analysis", "Saving analysis settings failed", ex);
            }
        }
    }
}
