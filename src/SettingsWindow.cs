using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace MSSQLTool
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid("841279c4-ffde-40ea-9e83-7b692a5ced85")]
    public class SettingsWindow : ToolWindowPane
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsWindow"/> class.
        /// </summary>
        public SettingsWindow() : base(null)
        {
            this.Caption = LocalizationManager.T("MSSQL Tool | Settings");

            this.Content = new SettingsWindowControl();
        }
    }

    internal sealed class SettingsWindowCommand
    {
        public static readonly Guid CommandSet = new Guid("45457e02-6dec-4a4d-ab22-c9ee126d23c5");
        public const int CommandId = 4130;

        private readonly AsyncPackage package;

        private SettingsWindowCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            CommandID commandId = new CommandID(CommandSet, CommandId);
            MenuCommand menuItem = new MenuCommand(this.Execute, commandId);
            commandService.AddCommand(menuItem);
        }

        public static SettingsWindowCommand Instance { get; private set; }

        private Microsoft.VisualStudio.Shell.IAsyncServiceProvider ServiceProvider
        {
            get { return this.package; }
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Menu registration needs the main thread. Passing the disposal token ends the switch
            // if the package shuts down first.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            // If the service is missing or is not an OleMenuCommandService, the cast yields null
            // and the constructor throws ArgumentNullException.
            OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            Instance = new SettingsWindowCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                // Passing true creates the single instance 0 on first use, so later invocations
                // reuse the same pane.
                ToolWindowPane window = this.package.FindToolWindow(typeof(SettingsWindow), 0, true);
                if ((null == window) || (null == window.Frame))
                {
                    throw new NotSupportedException("Cannot create tool window");
                }

                IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
                // Forces the window to open as a document tab instead of docking as a tool window.
                windowFrame.SetProperty((int)__VSFPROPID.VSFPROPID_FrameMode, VSFRAMEMODE.VSFM_MdiChild);
                ErrorHandler.ThrowOnFailure(windowFrame.Show());
            }
            catch (Exception ex)
            {
                // The innermost exception usually carries the most specific message. The full
                // chain still goes to the logger.
                Exception detail = ex;
                while (detail.InnerException != null) detail = detail.InnerException;
                MSSQLToolPackage._logger?.Error(ex, "Could not open settings window");
                LocalizedMessageBox.Show("Unable to open settings: " + detail.Message, "Settings");
            }
        }
    }
}
