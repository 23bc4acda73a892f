/*
 * Registers two commands, one for a menu and one for the editor context menu, and both apply the
 * quick fix for the finding at the caret of the active editor. Apply reads the editor text and
 * turns the caret into an offset. It asks QuickFixService for a fixable finding there and hands it
 * to QuickFixActions, reporting the outcome on the status bar.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MSSQLTool.Analysis;
using MSSQLTool.Editor;
using MSSQLTool.Model;

namespace MSSQLTool.Rendering
{
    /// <summary>
    /// Applies the quick fix for the finding under the caret.
    /// </summary>
    internal static class FixAtCaretCommand
    {
        public const int CommandId = 4161;
        public const int ContextMenuCommandId = 4162;
        /// <summary>
        /// This is the same command set as in AnalysisResultsCommand, so ids 4160 to 4162 share one
        /// space and must stay distinct.
        /// </summary>
        public static readonly Guid CommandSet = new Guid("45457e02-6dec-4a4d-ab22-c9ee126d23c5");

        public static async Task InitializeAsync(AsyncPackage package)
        {
            if (package == null) return;
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            var service = await package.GetServiceAsync(typeof(IMenuCommandService)) as IMenuCommandService;
            // Unlike AnalysisResultsCommand, a missing package or service is skipped silently and
            // no command is registered.
            if (service == null) return;
            var id = new CommandID(CommandSet, CommandId);
            var command = new MenuCommand((_, __) => Apply(), id);
            service.AddCommand(command);
            // The editor context menu entry.
            var menuId = new CommandID(CommandSet, ContextMenuCommandId);
            service.AddCommand(new MenuCommand((_, __) => Apply(), menuId));
        }

        private static void Apply()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                using (IEditorHost host = ActiveEditorLocator.CreateHost())
                {
                    if (host == null) return;
                    string text;
                    if (!host.TryReadAllText(out text)) return;
                    AnalysisSettings settings = SettingsManager.GetAnalysisSettings();
                    // With analysis disabled, the command exits without any status message.
                    if (!settings.enabled)
                    {
                        return;
                    }
                    // Without a caret position the search uses offset 0, the start of the text.
                    int offset = 0;
                    int line, column;
                    if (host.TryGetCaret(out line, out column))
                        offset = TextPositions.ToOffset(text, line, column);
                    AnalysisDiagnostic diagnostic = QuickFixService.FindFixableAtCaret(text, offset, settings);
                    if (diagnostic == null)
                    {
                        ShowStatus(LocalizationManager.T("Nothing to fix at the caret."));
                        return;
                    }
                    ShowStatus(QuickFixActions.TryApply(host, text, diagnostic) ? LocalizationManager.T("Fix applied.") : LocalizationManager.T("No automatic fix is available for this rule."));
                }
            }
            catch (Exception ex)
            {
                // Errors from the editor or the fix are reported rather than thrown into the
                // command handler.
                FeatureDiagnostics.Report("Code Analysis", "Fix at caret failed", ex);
            }
        }

        internal static void ShowStatus(string message)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                // Failures getting or using the status bar are ignored, so showing a message never
                // breaks the command that shows it.
                var statusbar = ServiceProvider.GlobalProvider?.GetService(typeof(SVsStatusbar)) as IVsStatusbar;
                statusbar?.SetText(message ?? string.Empty);
            }
            catch (Exception)
            {
            }
        }
    }
}
