using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using MSSQLTool.Editor;
using MSSQLTool.Results;

namespace MSSQLTool.Rendering
{
    /// <summary>
    /// Puts a schema before the unqualified table names of the active editor (the editor context
    /// menu's Qualify object names).
    /// </summary>
    internal static class QualifyObjectNamesCommand
    {
        public static readonly Guid CommandSet = new Guid("45457e02-6dec-4a4d-ab22-c9ee126d23c5");
        public const int CommandId = 4167;

        public static async Task InitializeAsync(AsyncPackage package)
        {
            if (package == null) return;
            // Command registration must run on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            var service = await package.GetServiceAsync(typeof(IMenuCommandService)) as IMenuCommandService;
            if (service == null) return;
            service.AddCommand(new MenuCommand((_, __) => Execute(), new CommandID(CommandSet, CommandId)));
        }

        /// <summary>
        /// Asks for the schema and qualifies through EditorRefactoring; failures are reported
        /// rather than thrown into the shell.
        /// </summary>
        private static void Execute()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                using (IEditorHost host = ActiveEditorLocator.CreateHost())
                {
                    if (host == null) return;
                    IVsTextLines lines = null;
                    ActiveEditorLocator.GetActiveView(false)?.GetBuffer(out lines);
                    string status = EditorRefactoring.Qualify(host, lines, schema => TextPromptWindow.Ask(
                        Application.Current?.MainWindow, LocalizationManager.T("Qualify object names"), LocalizationManager.T("Schema to add:"), schema));
                    if (status != null) EditorRefactoring.ShowStatus(status);
                }
            }
            catch (Exception ex)
            {
                FeatureDiagnostics.Report("Qualify object names", "Qualifying object names failed", ex);
            }
        }
    }
}
