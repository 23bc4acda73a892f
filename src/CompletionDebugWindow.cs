/*
 * Adds a menu command that opens a tool window holding the completion debug control, and disposes
 * that control along with the pane. The command exists only after InitializeAsync has added it.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace MSSQLTool
{
    /// <summary>
    /// The tool window of the completion debug report, opened by command 4168.
    /// </summary>
    [Guid("6b0e2f0c-3d8a-4f57-9a61-2c4d8e7b1f35")]
    public sealed class CompletionDebugWindow : ToolWindowPane
    {
        public const int CommandId = 4168;
        public static readonly Guid CommandSet = new Guid("45457e02-6dec-4a4d-ab22-c9ee126d23c5");

        public CompletionDebugWindow() : base(null)
        {
            Caption = LocalizationManager.T("Completion Debug");
            Content = new CompletionDebugWindowControl();
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            // The menu command service is used from the main thread. The package's disposal token
            // cancels the switch if the package shuts down.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            var commands = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            // Without a command service, no command is added. Each click shows instance 0 of the
            // window, creating it on first use.
            commands?.AddCommand(new MenuCommand((_, __) => package.JoinableTaskFactory.RunAsync(async () =>
            {
                await package.ShowToolWindowAsync(typeof(CompletionDebugWindow), 0, true, package.DisposalToken);
            }), new CommandID(CommandSet, CommandId)));
        }

        protected override void Dispose(bool disposing)
        {
            // The content is disposed only on explicit disposal, and only if it implements
            // IDisposable.
            if (disposing) (Content as IDisposable)?.Dispose();
            base.Dispose(disposing);
        }
    }
}
