using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms.Integration;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MSSQLTool.Completion;
using MSSQLTool.Modules;
using MSSQLTool.Rendering;
using MSSQLTool.Results;
using NLog;
using NLog.Config;
using NLog.Targets;
using Task = System.Threading.Tasks.Task;

namespace MSSQLTool
{
    /// <summary>
    /// The package that SSMS loads. It loads in the background when the shell starts, so the
    /// services that follow the query windows run from the start, not from a first command.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(PackageGuidString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad(VSConstants.UICONTEXT.ShellInitialized_string, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideOptionPage(typeof(AnalysisOptionsPage), "MSSQLTool", "Code Analysis", 0, 0, true)]
    [ProvideToolWindow(typeof(QueryTextHistoryWindow))]
    [ProvideToolWindow(typeof(AnalysisResultsWindow))]
    [ProvideToolWindow(typeof(CompletionDebugWindow))]
    [ProvideToolWindow(typeof(SettingsWindow))]
    public sealed class MSSQLToolPackage : AsyncPackage
    {
        public const string PackageGuidString = "8f3d6a52-1c4e-4b7a-9d2f-5e6b7c8a9d01";

        internal static ModuleLogger _logger;

        private System.Windows.Threading.DispatcherTimer resultsTimer;
        private CommandEvents queryExecuteEvents;
        private CommandEvents deleteEvents, deleteBackwardsEvents;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            ConfigureLogging();
            ModuleLogSettings.Apply(SettingsManager.GetLoggingSettings());
            _logger?.Info("MSSQLTool package loading.");

            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            HistoryDatabaseMigration.EnsureMigrated();
            ShellLocalization.Apply();
            var dte = await GetServiceAsync(typeof(DTE)) as DTE2;
            var proffer = await GetServiceAsync(typeof(SVsProfferCommands)) as IVsProfferCommands3;
            EditorContextMenuInstaller.Install(dte, proffer);
            RecoveredTempFileService.Schedule();
            QueryTabSessionService.Initialize(dte);
            QueryTextCaptureService.Initialize(this, dte as DTE);
            await QueryTextHistoryWindowCommand.InitializeAsync(this);
            await AnalysisResultsCommand.InitializeAsync(this);
            await FixAtCaretCommand.InitializeAsync(this);
            await CompletionDebugWindow.InitializeAsync(this);
            await SettingsWindowCommand.InitializeAsync(this);
            await RefactoringCommands.InitializeAsync(this);
            try
            {
                // A batch that changes the schema makes the connection's metadata stale.
                Command execute = dte.Commands.Item("Query.Execute");
                queryExecuteEvents = dte.Events.CommandEvents[execute.Guid, execute.ID];
                queryExecuteEvents.BeforeExecute += OnQueryExecute;
            }
            catch (Exception ex)
            {
                _logger?.Debug(ex, "Could not follow query execution.");
            }
            try
            {
                // SSMS turns Delete and Backspace into these commands before a text box of the data
                // explorer or the results panel sees the key.
                Command delete = dte.Commands.Item("Edit.Delete"), deleteBackwards = dte.Commands.Item("Edit.DeleteBackwards");
                deleteEvents = dte.Events.CommandEvents[delete.Guid, delete.ID];
                deleteEvents.BeforeExecute += OnDelete;
                deleteBackwardsEvents = dte.Events.CommandEvents[deleteBackwards.Guid, deleteBackwards.ID];
                deleteBackwardsEvents.BeforeExecute += OnDeleteBackwards;
            }
            catch (Exception ex)
            {
                _logger?.Debug(ex, "Could not follow the delete commands.");
            }
            // Results grids appear with each executed query; the next tick hosts the explorer and hooks them.
            resultsTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            resultsTimer.Tick += (_, __) => HookResults();
            // The same tick lays the overlay windows over a SQL view that cannot take MEF decorations.
            resultsTimer.Tick += (_, __) => Rendering.EditorOverlays.Track();
            resultsTimer.Start();
        }

        /// <summary>
        /// Docks the data explorer under the results tabs of the active query window, once per
        /// results control, and hooks its grids (jump menu, results panel on click).
        /// </summary>
        private static void HookResults()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                object results = GridAccess.GetSQLResultsControl();
                if (GridAccess.GetGridContainers()?.Count > 0)
                {
                    var pane = results as System.Windows.Forms.Control ?? GridAccess.GetNonPublicField(results, "m_gridResultsPage") as System.Windows.Forms.Control;
                    if (pane != null && !pane.Controls.OfType<ElementHost>().Any())
                    {
                        var explorer = new GridAnalyticsControl();
                        var host = new ElementHost { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 300, Child = explorer };
                        host.Disposed += (_, __) => explorer.Dispose();
                        pane.Controls.Add(new System.Windows.Forms.Splitter { Dock = System.Windows.Forms.DockStyle.Bottom });
                        pane.Controls.Add(host);
                    }

                    ResultsGridMenu.AttachTo(results);
                }
            }
            catch (Exception ex)
            {
                _logger?.Debug(ex, "Could not hook the results grid.");
            }
        }

        /// <summary>
        /// Hands the batch about to run (the selection, or the whole query) to the metadata cache.
        /// </summary>
        private void OnQueryExecute(string guid, int id, object customIn, object customOut, ref bool cancelDefault)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var dte = (DTE2)GetService(typeof(DTE));
                if (!(dte?.ActiveDocument?.Object("TextDocument") is TextDocument document)) return;
                string sql = document.Selection.Text;
                if (string.IsNullOrWhiteSpace(sql)) sql = document.StartPoint.CreateEditPoint().GetText(document.EndPoint);
                SqlMetadataCache.SchemaChanged(ScriptFactoryAccess.GetCurrentConnectionInfo(false, false), sql);
            }
            catch (Exception ex)
            {
                _logger?.Debug(ex, "Could not read the executed batch.");
            }
        }

        private static void OnDelete(string guid, int id, object customIn, object customOut, ref bool cancelDefault) => cancelDefault |= HandleDeleteKey(false);

        private static void OnDeleteBackwards(string guid, int id, object customIn, object customOut, ref bool cancelDefault) => cancelDefault |= HandleDeleteKey(true);

        /// <summary>
        /// Hands the key to the data explorer or results panel that has the keyboard focus; true
        /// when it handled the key, so the shell's default is cancelled.
        /// </summary>
        private static bool HandleDeleteKey(bool back)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                for (var node = System.Windows.Input.Keyboard.FocusedElement as System.Windows.DependencyObject; node != null;
                     node = node is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(node) : System.Windows.LogicalTreeHelper.GetParent(node))
                {
                    if (node is GridAnalyticsControl explorer) return explorer.TryHandleDeleteKey(back);
                    if (node is ResultsStatsControl panel) return panel.TryHandleDeleteKey(back);
                }
            }
            catch (Exception ex)
            {
                _logger?.Debug(ex, "Could not hand the delete key on.");
            }
            return false;
        }

        /// <summary>
        /// One file target under AppPaths.Root\logs; the message and exception go through the
        /// project's redacting renderers, which are registered before the layout is parsed.
        /// </summary>
        internal static void ConfigureLogging()
        {
            try
            {
                LogManager.Setup().SetupExtensions(extensions =>
                {
                    extensions.RegisterLayoutRenderer<RedactedMessageRenderer>("redactedMessage");
                    extensions.RegisterLayoutRenderer<RedactedExceptionRenderer>("redactedException");
                });
                var configuration = new LoggingConfiguration();
                var file = new FileTarget("file")
                {
                    FileName = Path.Combine(AppPaths.Root, "logs", "MSSQLTool.log"),
                    Layout = "${longdate} ${level:uppercase=true} ${logger} ${redactedMessage}${redactedException}",
                    ArchiveAboveSize = 5 * 1024 * 1024,
                    MaxArchiveFiles = 3
                };
                configuration.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
                LogManager.Configuration = configuration;
                _logger = LogManager.GetLogger("MSSQLTool");
            }
            catch (Exception)
            {
                // Logging is optional; the package starts without it.
                _logger = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                QueryTextCaptureService.Shutdown();
                QueryTabSessionService.Shutdown();
                resultsTimer?.Stop();
                if (queryExecuteEvents != null) queryExecuteEvents.BeforeExecute -= OnQueryExecute;
                if (deleteEvents != null) deleteEvents.BeforeExecute -= OnDelete;
                if (deleteBackwardsEvents != null) deleteBackwardsEvents.BeforeExecute -= OnDeleteBackwards;
                Rendering.EditorOverlays.Shutdown();
                LogManager.Shutdown();
            }

            base.Dispose(disposing);
        }
    }
}
