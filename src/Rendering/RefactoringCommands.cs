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
    /// The editor context menu's Rename (4166: the table, column, alias or variable at the caret)
    /// and Qualify object names (4167: a schema before the unqualified table names).
    /// </summary>
    internal static class RefactoringCommands
    {
        public static readonly Guid CommandSet = new Guid("45457e02-6dec-4a4d-ab22-c9ee126d23c5");
        public const int RenameCommandId = 4166;
        public const int QualifyCommandId = 4167;

        public static async Task InitializeAsync(AsyncPackage package)
        {
            if (package == null) return;
            // Command registration must run on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            var service = await package.GetServiceAsync(typeof(IMenuCommandService)) as IMenuCommandService;
            if (service == null) return;
            service.AddCommand(new MenuCommand((_, __) => Execute("Rename", (host, lines) => EditorRefactoring.Rename(host, lines, name => TextPromptWindow.Ask(
                Application.Current?.MainWindow, LocalizationManager.T("Rename"), LocalizationManager.T("New name:"), name))), new CommandID(CommandSet, RenameCommandId)));
            service.AddCommand(new MenuCommand((_, __) => Execute("Qualify object names", (host, lines) => EditorRefactoring.Qualify(host, lines, schema => TextPromptWindow.Ask(
                Application.Current?.MainWindow, LocalizationManager.T("Qualify object names"), LocalizationManager.T("Schema to add:"), schema))), new CommandID(CommandSet, QualifyCommandId)));
        }

        /// <summary>
        /// Runs one refactoring on the active editor and shows its status; failures are reported
        /// rather than thrown into the shell.
        /// </summary>
        private static void Execute(string feature, Func<IEditorHost, IVsTextLines, string> refactor)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                using (IEditorHost host = ActiveEditorLocator.CreateHost())
                {
                    if (host == null) return;
                    IVsTextLines lines = null;
                    ActiveEditorLocator.GetActiveView(false)?.GetBuffer(out lines);
                    string status = refactor(host, lines);
                    if (status != null) FixAtCaretCommand.ShowStatus(status);
                }
            }
            catch (Exception ex)
            {
                FeatureDiagnostics.Report(feature, feature + " failed", ex);
            }
        }
    }
}
