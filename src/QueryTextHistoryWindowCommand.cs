/*
 * Adds a menu command that opens the query text history tool window as a document tab.
 * InitializeAsync must run first, on the main thread: it creates the single Instance and registers
 * the command. If no menu command service is available, nothing is registered and Instance stays
 * null. When invoked, Execute starts an async job that shows or creates the window and turns any
 * failure into a message box.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace MSSQLTool
{
    internal sealed class QueryTextHistoryWindowCommand
    {
        /// <summary>
        /// Combined with CommandSet into the CommandID that the service routes to Execute.
        /// </summary>
        public const int CommandId = 0x1045;
        public static readonly Guid CommandSet = new Guid("45457e02-6dec-4a4d-ab22-c9ee126d23c5");

        private readonly AsyncPackage package;

        private QueryTextHistoryWindowCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package;

            var commandId = new CommandID(CommandSet, CommandId);
            var command = new MenuCommand(Execute, commandId);
            commandService.AddCommand(command);
        }

        public static QueryTextHistoryWindowCommand Instance { get; private set; }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            // The service lookup and registration run on the UI thread; the disposal token cancels
            // the switch if the package is shutting down.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commandService == null)
            {
                return;
            }

            Instance = new QueryTextHistoryWindowCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            package.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                try
                {
                    // With create set to true, id 0 returns the single window instance and builds
                    // it on first use.
                    ToolWindowPane window = await package.ShowToolWindowAsync(
                        typeof(QueryTextHistoryWindow),
                        id: 0,
                        create: true,
                        cancellationToken: package.DisposalToken);
                    if (window?.Frame == null)
                    {
                        throw new NotSupportedException("Cannot create the query text history window.");
                    }
                    ((IVsWindowFrame)window.Frame).SetProperty((int)__VSFPROPID.VSFPROPID_FrameMode, VSFRAMEMODE.VSFM_MdiChild);
                }
                catch (Exception ex)
                {
                    // Every failure, including the NotSupportedException above, is shown with its
                    // message instead of escaping the job.
                    VsShellUtilities.ShowMessageBox(
                        package,
                        LocalizationManager.Format("Failed to open the query text history: {0}", ex.Message),
                        "MSSQL Tool",
                        OLEMSGICON.OLEMSGICON_CRITICAL,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                }
            });
        }
    }
}
