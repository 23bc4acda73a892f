/*
 * Registers a menu command that opens the code analysis results tool window as a document tab.
 * InitializeAsync must run first, on the main thread, to create the single Instance and add the
 * command to the package's menu command service. Execute then shows the window.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace MSSQLTool.Rendering
{
    internal sealed class AnalysisResultsCommand
    {
        public const int CommandId = 4160;
        public static readonly Guid CommandSet = new Guid("45457e02-6dec-4a4d-ab22-c9ee126d23c5");
        private readonly AsyncPackage package;

        private AnalysisResultsCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            // The service comes from an as-cast in InitializeAsync, so an unavailable service
            // surfaces here as ArgumentNullException.
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));
            var commandId = new CommandID(CommandSet, CommandId);
            commandService.AddCommand(new MenuCommand(Execute, commandId));
        }

        public static AnalysisResultsCommand Instance { get; private set; }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            var commands = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            Instance = new AnalysisResultsCommand(package, commands);
        }

        private void Execute(object sender, EventArgs e)
        {
            package.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // Instance id 0 with create set to true reuses one window rather than opening a
                // new one on each call.
                ToolWindowPane window = await package.ShowToolWindowAsync(typeof(AnalysisResultsWindow), 0, true, package.DisposalToken);
                // Without a frame the pane can't be switched to an MDI child, the document-tab
                // mode set next, so that case throws inside the async task.
                if (window == null || window.Frame == null) throw new NotSupportedException("Cannot create tool window");
                ((IVsWindowFrame)window.Frame).SetProperty((int)__VSFPROPID.VSFPROPID_FrameMode, VSFRAMEMODE.VSFM_MdiChild);
            });
        }
    }
}
