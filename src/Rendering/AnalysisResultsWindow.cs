using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace MSSQLTool.Rendering
{
    /// <summary>
    /// The fixed GUID identifies this tool window to the shell, and it must not change.
    /// </summary>
    [Guid("3f8f0e51-6b7a-4c2a-9a3e-6d1f4b8c2e77")]
    public sealed class AnalysisResultsWindow : ToolWindowPane
    {
        /// <summary>
        /// Content is created here, so the results control is built once per window instance.
        /// </summary>
        public AnalysisResultsWindow() : base(null)
        {
            Caption = LocalizationManager.T("Code Analysis");
            control = new AnalysisResultsControl();
        }

        private readonly AnalysisResultsControl control;

        /// <summary>
        /// The results control is WinForms; the shell hosts a pane's WinForms content through
        /// Window, while Content is only shown for WPF.
        /// </summary>
        public override System.Windows.Forms.IWin32Window Window => control;
    }
}
