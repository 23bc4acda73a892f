/*
 * Keeps a recoverable record of the open SQL query tabs and offers them back after a restart. Each
 * instance writes its own encrypted session file and holds a matching lock file open, so other
 * instances ignore the session while this one runs. Snapshots come from a 30-second timer and from
 * a 500 ms debounce after window or text events, and they are written on a background task. A
 * clean-exit snapshot is written synchronously at shutdown. A one-shot idle timer then reads the
 * startup mode, picks the newest unlocked session, and either restores it, shows the recovery
 * dialog after an interrupted exit, or does nothing; restores suppress captures while they open
 * tabs.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using EnvDTE;
using EnvDTE80;

namespace MSSQLTool
{
    internal static class QueryTabSessionService
    {
        /// <summary>
        /// Reference-type holder so the label stored in the ConditionalWeakTable can be updated in
        /// place; an entry disappears once its Document is collected.
        /// </summary>
        private sealed class ConnectionLabel { public string Value; }
        /// <summary>
        /// Per-document connection label remembered across captures, because only the active
        /// document's label is refreshed in CreateTab.
        /// </summary>
        private static readonly ConditionalWeakTable<Document, ConnectionLabel> Connections = new ConditionalWeakTable<Document, ConnectionLabel>();
        private static DTE2 dte;
        private static DTEEvents dteEvents;
        private static DispatcherTimer snapshotTimer;
        private static DispatcherTimer restoreTimer;
        /// <summary>
        /// Both flags make ScheduleCapture and the periodic tick return early: during a restore,
        /// and once shutdown has begun.
        /// </summary>
        private static bool restoring;
        private static bool shuttingDown;
        private static WindowEvents windowEvents;
        private static TextEditorEvents textEvents;
        private static DispatcherTimer changeTimer;
        /// <summary>
        /// Open handle on "&lt;session&gt;.lock" with FileShare.None and DeleteOnClose; while it is
        /// open the lock exists, so GetSessions skips and DeleteSession refuses this session, and
        /// Capture does nothing when it is null.
        /// </summary>
        private static FileStream lease;
        private static string sessionFile;
        /// <summary>
        /// JSON of the last snapshot written, serialized before its timestamp was set, so an
        /// unchanged set of tabs is not rewritten.
        /// </summary>
        private static string lastPayload;
        /// <summary>
        /// Background write started by the last non-clean capture; periodic captures skip while it
        /// runs and the clean-exit capture waits for it.
        /// </summary>
        private static System.Threading.Tasks.Task pendingWrite = System.Threading.Tasks.Task.CompletedTask;
        private const int CurrentFormatVersion = 1;
        private const int MaximumTabs = 100;
        /// <summary>
        /// Per-tab limit, in characters, above which a tab's text is not stored.
        /// </summary>
        private const int MaximumTextLength = 4 * 1024 * 1024;
        /// <summary>
        /// Character budget shared by all tabs of one snapshot.
        /// </summary>
        private const int MaximumSessionLength = 16 * 1024 * 1024;
        /// <summary>
        /// Sessions whose file was last written longer ago than this are deleted when listed; the
        /// storage text in the recovery panel repeats this number.
        /// </summary>
        private const int RetentionDays = 14;

        /// <summary>
        /// Stored as a DWORD and written by radio-button index, so the numeric values and their
        /// order must stay as they are.
        /// </summary>
        private enum StartupMode
        {
            Off = 0,
            PromptAfterCrash = 1,
            Always = 2
        }

        /// <summary>
        /// Serialized to JSON; GetSessions lists a session only when Version equals
        /// CurrentFormatVersion and Tabs is not null.
        /// </summary>
        internal sealed class Session
        {
            public int Version { get; set; }
            public DateTime CapturedUtc { get; set; }
            public bool CleanExit { get; set; }
            public List<Tab> Tabs { get; set; } = new List<Tab>();
        }

        /// <summary>
        /// FilePath is empty for drafts and temporary queries, and Text is null with
        /// TextUnavailable set when the text exceeded a size limit.
        /// </summary>
        internal sealed class Tab
        {
            public string Title { get; set; }
            public string FilePath { get; set; }
            public string Text { get; set; }
            public bool WasSaved { get; set; }
            public bool WasActive { get; set; }
            public bool TextUnavailable { get; set; }
            public string Connection { get; set; }
        }

        internal sealed class SavedSession
        {
            public string Path { get; set; }
            public Session Session { get; set; }
            /// <summary>
            /// Display text of an entry in the saved-session picker: local capture time, tab count
            /// and exit kind.
            /// </summary>
            public override string ToString()
            {
                return Session.CapturedUtc.ToLocalTime().ToString("g") + " · " +
                    Session.Tabs.Count + " SQL · " +
                    (Session.CleanExit ? Label("正常退出", "Clean exit") : Label("异常退出", "Interrupted"));
            }
        }

        /// <summary>
        /// Read from the per-user registry on every access. A missing key, a missing or non-integer
        /// value, or an undefined number all give PromptAfterCrash; for example, a stored 5 yields
        /// PromptAfterCrash.
        /// </summary>
        private static StartupMode Mode
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\MSSQLTool\QuerySessions"))
                {
                    int value = key?.GetValue("StartupMode") as int? ?? (int)StartupMode.PromptAfterCrash;
                    return Enum.IsDefined(typeof(StartupMode), value) ? (StartupMode)value : StartupMode.PromptAfterCrash;
                }
            }
        }

        /// <summary>
        /// Runs once per attach: returns on a null application or when already attached. The
        /// folder, session path and lease are created before the timers so that every capture finds
        /// a lease. CreateNew throws if the lock file already exists, and that exception is not
        /// caught here.
        /// </summary>
        public static void Initialize(DTE2 application)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (application == null || dte != null)
            {
                return;
            }

            dte = application;
            shuttingDown = false;
            lastPayload = null;
            pendingWrite = System.Threading.Tasks.Task.CompletedTask;
            Directory.CreateDirectory(AppPaths.QueryTabsFolder);
            // A fresh name per instance, so sessions left by earlier instances remain on disk for
            // recovery.
            sessionFile = Path.Combine(AppPaths.QueryTabsFolder, Guid.NewGuid().ToString("N") + ".session");
            lease = new FileStream(sessionFile + ".lock", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                1, FileOptions.DeleteOnClose);
            try
            {
                // Event source objects are kept in static fields so they stay referenced while
                // handlers are attached; a subscription failure is only logged, and the periodic
                // snapshot still runs.
                dteEvents = ((Events2)application.Events).DTEEvents;
                dteEvents.OnBeginShutdown += OnBeginShutdown;
                // A null argument subscribes to events from all windows, and below to text changes
                // in all editors.
                windowEvents = application.Events.WindowEvents[null];
                windowEvents.WindowClosing += OnWindowClosing;
                windowEvents.WindowActivated += OnWindowActivated;
                textEvents = application.Events.TextEditorEvents[null];
                textEvents.LineChanged += OnLineChanged;
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not subscribe to SSMS shutdown for query tab history.");
            }

            snapshotTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            snapshotTimer.Tick += SnapshotTimerOnTick;
            snapshotTimer.Start();
            changeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // Debounce: ScheduleCapture restarts this timer on every event, and it stops itself
            // after firing, so one capture runs 500 ms after the last event.
            changeTimer.Tick += (_, __) => { changeTimer.Stop(); SnapshotTimerOnTick(null, EventArgs.Empty); };
            // Fires once, at ApplicationIdle priority, about 7 seconds after initialization; the
            // tick handler stops and discards it.
            restoreTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle)
            {
                Interval = TimeSpan.FromSeconds(7)
            };
            restoreTimer.Tick += RestoreTimerOnTick;
            restoreTimer.Start();
        }

        /// <summary>
        /// Stops the timers and detaches handlers, ignoring failures from the event sources.
        /// Disposing the lease deletes the lock file, which makes this instance's session visible
        /// to later instances, and clearing dte lets Initialize run again.
        /// </summary>
        public static void Shutdown()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            StopTimers();
            try
            {
                if (dteEvents != null)
                {
                    dteEvents.OnBeginShutdown -= OnBeginShutdown;
                }
                if (textEvents != null)
                {
                    textEvents.LineChanged -= OnLineChanged;
                }
                if (windowEvents != null)
                {
                    windowEvents.WindowClosing -= OnWindowClosing;
                    windowEvents.WindowActivated -= OnWindowActivated;
                }
            }
            catch (Exception)
            {
            }

            dteEvents = null;
            textEvents = null;
            windowEvents = null;
            lease?.Dispose();
            lease = null;
            dte = null;
        }

        /// <summary>
        /// Sets shuttingDown first so no debounced or periodic capture starts afterwards, then
        /// writes a snapshot marked CleanExit, which keeps PromptAfterCrash from prompting on the
        /// next start.
        /// </summary>
        private static void OnBeginShutdown()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            shuttingDown = true;
            try
            {
                Capture(cleanExit: true);
            }
            catch (Exception ex)
            {
                LogFailure("Query tab session could not be saved", ex);
            }
        }
        private static void OnWindowClosing(EnvDTE.Window window) => ScheduleCapture();
        private static void OnWindowActivated(EnvDTE.Window current, EnvDTE.Window previous) => ScheduleCapture();
        private static void OnLineChanged(TextPoint start, TextPoint end, int hint) => ScheduleCapture();
        /// <summary>
        /// Stop then Start resets the interval; while typing continues, each LineChanged pushes the
        /// capture back, so it runs 500 ms after the last keystroke.
        /// </summary>
        private static void ScheduleCapture()
        {
            if (restoring || shuttingDown || changeTimer == null)
            {
                return;
            }
            changeTimer.Stop();
            changeTimer.Start();
        }

        private static void SnapshotTimerOnTick(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (restoring || shuttingDown)
            {
                return;
            }
            try
            {
                Capture(cleanExit: false);
            }
            catch (Exception ex)
            {
                LogFailure("Query tab session snapshot failed", ex);
            }
        }

        /// <summary>
        /// One-shot: GetSessions is sorted newest first, so the first entry is the latest session
        /// not locked by a running instance. Always restores all of its tabs without asking;
        /// PromptAfterCrash opens the dialog only when that session did not end cleanly.
        /// </summary>
        private static void RestoreTimerOnTick(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            restoreTimer?.Stop();
            restoreTimer = null;
            try
            {
                if (Mode == StartupMode.Off)
                {
                    return;
                }
                var saved = GetSessions().FirstOrDefault();
                if (saved == null || saved.Session.Tabs.Count == 0)
                {
                    return;
                }
                if (Mode == StartupMode.Always)
                {
                    Restore(saved.Session.Tabs);
                }
                else if (Mode == StartupMode.PromptAfterCrash && !saved.Session.CleanExit)
                {
                    ShowRecoveryCenter(saved);
                }
            }
            catch (Exception ex)
            {
                LogFailure("Query tab session could not be restored", ex);
            }
        }

        /// <summary>
        /// Builds the snapshot on the UI thread, where the automation objects are read, then writes
        /// it. A non-clean capture is dropped while the previous write is still running, so at most
        /// one background write exists. The clean-exit capture waits for that write and then writes
        /// synchronously, because both writes stage through the same .tmp file.
        /// </summary>
        internal static void Capture(bool cleanExit = false)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (dte == null || lease == null || Mode == StartupMode.Off)
            {
                return;
            }
            if (!cleanExit && !pendingWrite.IsCompleted)
            {
                return;
            }

            var session = new Session { Version = CurrentFormatVersion, CleanExit = cleanExit };
            Document active = null;
            // ActiveDocument can throw, for example when no document is open; active then stays
            // null and no tab is marked active.
            try { active = dte.ActiveDocument; } catch (Exception) { }

            // Shared text budget. For example, with 10M- and 8M-character tabs, the second exceeds
            // the remaining 6M, so it is kept without text and the budget stays 6M; a later 5M tab
            // still fits.
            int remainingCharacters = MaximumSessionLength;
            foreach (Document document in dte.Documents)
            {
                // Only accepted tabs count toward the limit, because CreateTab returns null for
                // non-SQL, unreadable or blank documents.
                if (session.Tabs.Count >= MaximumTabs)
                {
                    break;
                }
                var tab = CreateTab(document, active);
                if (tab == null)
                {
                    continue;
                }
                // A null Text makes the lifted comparison false, so tabs already without text
                // never consume the budget.
                if (tab.Text?.Length > remainingCharacters)
                {
                    tab.Text = null;
                    tab.TextUnavailable = true;
                }
                remainingCharacters -= tab.Text?.Length ?? 0;
                session.Tabs.Add(tab);
            }

            string path = sessionFile;
            if (cleanExit)
            {
                pendingWrite.GetAwaiter().GetResult();
                SaveIfChanged(path, session);
                return;
            }
            // The closure receives the finished path and session; the UI thread does not touch
            // this session object again.
            pendingWrite = System.Threading.Tasks.Task.Run(() =>
            {
                try { SaveIfChanged(path, session); }
                catch (Exception ex) { LogFailure("Query tab session snapshot failed", ex); }
            });
        }

        /// <summary>
        /// The payload is serialized while CapturedUtc still has its default value, so two
        /// snapshots with identical tabs compare equal regardless of time. lastPayload changes only
        /// after a successful write, so a failed write is retried at the next capture. A clean-exit
        /// snapshot differs from the last periodic one in CleanExit, so it is always written.
        /// </summary>
        private static void SaveIfChanged(string path, Session session)
        {
            string payload = JsonConvert.SerializeObject(session);
            if (payload == lastPayload)
            {
                return;
            }
            session.CapturedUtc = DateTime.UtcNow;
            WriteSession(path, session);
            lastPayload = payload;
        }

        /// <summary>
        /// Returns null for non-SQL or non-text documents, for errors while reading, and for blank
        /// text. An oversized tab is still returned, without text and with TextUnavailable set, so
        /// the recovery list can show it.
        /// </summary>
        private static Tab CreateTab(Document document, Document active)
        {
            if (document == null)
            {
                return null;
            }
            string fullName = Safe(() => document.FullName);
            if (!IsSqlDocument(fullName))
            {
                return null;
            }
            TextDocument textDocument;
            try
            {
                textDocument = document.Object("TextDocument") as TextDocument;
            }
            catch (Exception)
            {
                return null;
            }
            if (textDocument == null)
            {
                return null;
            }

            string text = null;
            bool tooLarge;
            try
            {
                // The offset difference is checked before GetText so that an oversized buffer is
                // never copied; the actual length is checked again after extraction.
                tooLarge = textDocument.EndPoint.AbsoluteCharOffset - textDocument.StartPoint.AbsoluteCharOffset > MaximumTextLength;
                if (!tooLarge)
                {
                    text = textDocument.StartPoint.CreateEditPoint().GetText(textDocument.EndPoint) ?? string.Empty;
                    if (text.Length > MaximumTextLength)
                    {
                        text = null;
                        tooLarge = true;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            // Blank tabs are dropped, but oversized tabs are kept so they can still be listed or
            // reopened from disk.
            if (!tooLarge && string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Unnamed documents, temporary query paths and files under the RecoveredQueries folder
            // are treated as drafts: FilePath is blanked and WasSaved is forced false, so a
            // restore rebuilds them from Text.
            bool temporary = string.IsNullOrWhiteSpace(fullName) ||
                QueryTextHistoryStore.IsTemporaryQueryPath(fullName) ||
                fullName.StartsWith(Path.Combine(AppPaths.Root, "RecoveredQueries") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            bool saved = false;
            try { saved = document.Saved; } catch (Exception) { }
            bool isActive = document == active;
            // The first lookup creates an empty label. Only the active document's label is
            // refreshed from the current connection info; other documents keep the label recorded
            // when they were last active, or null.
            var connection = Connections.GetValue(document, _ => new ConnectionLabel());
            if (isActive)
            {
                try { connection.Value = ScriptFactoryAccess.GetCurrentConnectionInfo(false, false)?.DisplayName; }
                catch (Exception) { }
            }
            return new Tab
            {
                Title = Safe(() => document.Name),
                FilePath = temporary ? string.Empty : fullName,
                Text = tooLarge ? null : text,
                WasSaved = saved && !temporary,
                WasActive = isActive,
                TextUnavailable = tooLarge,
                Connection = connection.Value
            };
        }


        /// <summary>
        /// Picks the Chinese or English text according to LocalizationManager.IsChinese.
        /// </summary>
        private static string Label(string chinese, string english)
        {
            return LocalizationManager.IsChinese ? chinese : english;
        }

        /// <summary>
        /// Adds a padded GroupBox to the page and returns its inner panel for the caller to fill.
        /// </summary>
        private static StackPanel AddGroup(StackPanel page, string title)
        {
            var stack = new StackPanel();
            page.Children.Add(new GroupBox
            {
                Header = title,
                Content = stack,
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 12)
            });
            return stack;
        }

        /// <summary>
        /// Lists sessions that are not locked by a running instance, including this one. Files
        /// older than RetentionDays by last write time are deleted instead of listed. The main file
        /// is read with a fallback to its .bak copy, and the result is sorted by CapturedUtc,
        /// newest first.
        /// </summary>
        private static List<SavedSession> GetSessions()
        {
            var result = new List<SavedSession>();
            string folder = AppPaths.QueryTabsFolder;
            if (!Directory.Exists(folder))
            {
                return result;
            }
            foreach (string file in Directory.EnumerateFiles(folder, "*.session"))
            {
                if (File.Exists(file + ".lock"))
                {
                    continue;
                }
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-RetentionDays))
                {
                    DeleteSession(file); continue;
                }
                // ReadSession returns null for a missing, undecryptable or unparsable file, so a
                // damaged main file falls back to the previous snapshot that File.Replace kept as
                // .bak.
                var session = ReadSession(file) ?? ReadSession(file + ".bak");
                if (session?.Version == CurrentFormatVersion && session.Tabs != null)
                {
                    result.Add(new SavedSession { Path = file, Session = session });
                }
            }
            return result.OrderByDescending(item => item.Session.CapturedUtc).ToList();
        }

        /// <summary>
        /// Refuses while a lock exists. File.Delete does not throw for a missing file, so an absent
        /// .bak or .tmp is fine; any other failure is logged and stops the remaining deletes.
        /// </summary>
        private static void DeleteSession(string path)
        {
            if (File.Exists(path + ".lock"))
            {
                return;
            }
            try
            {
                File.Delete(path + ".bak");
                File.Delete(path + ".tmp");
                File.Delete(path);
            }
            catch (Exception ex) { LogFailure("Could not remove the saved query session", ex); }
        }

        /// <summary>
        /// Builds the panel without a dialog; in this form a restore leaves the panel open and
        /// reports its result in the status text.
        /// </summary>
        internal static UIElement CreateRecoverySettings()
        {
            return CreateRecoveryPanel(null);
        }

        /// <summary>
        /// Modal dialog owned by the IDE main window so it stays in front of it; a failure to set
        /// the owner is ignored.
        /// </summary>
        private static void ShowRecoveryCenter(SavedSession preferred)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var dialog = new System.Windows.Window
            {
                Title = "查询会话 / Query sessions",
                Width = 710,
                Height = 500,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            if (dte != null)
            {
                try { new WindowInteropHelper(dialog).Owner = (IntPtr)dte.MainWindow.HWnd; }
                catch (Exception) { }
            }
            dialog.Content = CreateRecoveryPanel(preferred, dialog);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Builds three groups: startup-mode radio buttons that write the registry; a saved-session
        /// picker that fills a multi-select list of its tabs, with restore and two-step delete
        /// buttons; and a storage note.
        /// </summary>
        private static UIElement CreateRecoveryPanel(SavedSession preferred, System.Windows.Window dialog = null)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var sessions = GetSessions();
            var page = new StackPanel
            {
                Margin = new Thickness(dialog == null ? 0 : 14),
                VerticalAlignment = VerticalAlignment.Top
            };
            System.Windows.Documents.TextElement.SetFontWeight(page, FontWeights.Normal);

            var startup = AddGroup(page, Label("启动时", "On startup"));
            // The array order must match the StartupMode values, because each index is both
            // compared with Mode and written as the new mode.
            string[] labels = { Label("关闭", "Off"), Label("异常退出后提示", "Prompt after crash"), Label("自动恢复上次会话", "Restore last session") };
            int current = (int)Mode;
            for (int index = 0; index < labels.Length; index++)
            {
                // Per-iteration copy, so each handler writes its own index rather than the final
                // loop value.
                int selectedMode = index;
                var radio = new RadioButton
                {
                    Content = labels[index],
                    IsChecked = index == current,
                    Margin = new Thickness(0, 3, 0, 3)
                };
                // IsChecked is set before this handler is attached, so building the panel writes
                // nothing. A later choice stores the mode and schedules a capture, which Capture
                // ignores when the mode is Off.
                radio.Checked += (_, __) =>
                {
                    try
                    {
                        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\MSSQLTool\QuerySessions"))
                        {
                            key.SetValue("StartupMode", selectedMode, RegistryValueKind.DWord);
                        }
                        ScheduleCapture();
                    }
                    catch (Exception ex)
                    {
                        LogFailure("Could not save query recovery preferences", ex);
                    }
                };
                startup.Children.Add(radio);
            }

            var historyGroup = AddGroup(page, Label("历史会话", "Saved sessions"));
            ListBox picker = new ListBox
            {
                ItemsSource = sessions,
                MaxHeight = 136,
                Visibility = sessions.Count > 0 ? Visibility.Visible : Visibility.Collapsed
            };
            historyGroup.Children.Add(picker);
            ListBox list = new ListBox
            {
                SelectionMode = SelectionMode.Extended,
                MaxHeight = 180,
                Margin = new Thickness(0, 8, 0, 0)
            };
            historyGroup.Children.Add(list);
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0)
            };
            historyGroup.Children.Add(actions);
            var status = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            historyGroup.Children.Add(status);
            // Path of the session armed for deletion by a first click; a change of picker
            // selection clears it.
            string pendingDelete = null;
            Button restore = new Button
            {
                Content = Label("恢复选中查询", "Restore selected queries"),
                Padding = new Thickness(8, 4, 8, 4),
                IsEnabled = false
            };
            Button remove = new Button
            {
                Content = Label("删除会话", "Delete session"),
                Margin = new Thickness(8, 0, 0, 0),
                IsEnabled = false
            };
            list.SelectionChanged += (_, __) => restore.IsEnabled = list.SelectedItems.Count > 0;
            status.Text = Label("暂无已保存会话", "No saved sessions");
            list.Visibility = Visibility.Collapsed;
            // Rebuilds the tab list for the chosen session. A tab is restorable when it was saved
            // to disk or still has non-blank text; other tabs are shown disabled with a suffix,
            // and restorable ones are preselected.
            picker.SelectionChanged += (_, __) =>
            {
                var item = picker.SelectedItem as SavedSession;
                pendingDelete = null;
                status.Text = item == null ? Label("暂无已保存会话", "No saved sessions") : "";
                list.Visibility = item == null ? Visibility.Collapsed : Visibility.Visible;
                remove.IsEnabled = item != null;
                list.Items.Clear();
                if (item == null) return;
                foreach (var tab in item.Session.Tabs.Where(entry => entry != null))
                {
                    bool restorable = tab.WasSaved || (!tab.TextUnavailable && !string.IsNullOrWhiteSpace(tab.Text));
                    var listItem = new ListBoxItem
                    {
                        Content = tab.Title + (string.IsNullOrEmpty(tab.Connection) ? "" : "    " + tab.Connection) +
                                  (restorable ? "" : Label("    正文超限", "    Draft exceeds backup limit")),
                        Tag = tab,
                        IsEnabled = restorable
                    };
                    list.Items.Add(listItem);
                    // Selecting after the item is added raises the list's SelectionChanged, which
                    // enables the restore button.
                    listItem.IsSelected = restorable;
                }
            };
            // Prefers the session passed in, matched by path, and otherwise the newest. Setting
            // the selection runs the handler above, while an empty list keeps the default status
            // text.
            picker.SelectedItem = sessions.FirstOrDefault(item => item.Path == preferred?.Path) ?? sessions.FirstOrDefault();
            actions.Children.Add(restore);
            restore.Click += (_, __) =>
            {
                // The selected tabs are collected before the dialog closes, because closing it
                // discards the list.
                var selected = list.SelectedItems.Cast<ListBoxItem>().Select(item => (Tab)item.Tag).ToArray();
                dialog?.Close();
                // In the dialog a null reporter is passed, so skipped tabs are announced in a
                // message box; in the settings panel the result goes to the status text.
                Restore(selected, dialog == null ? (Action<string>)(message => status.Text = message) : null);
            };
            actions.Children.Add(remove);
            // The first click only arms deletion and asks for confirmation; a second click on the
            // same session deletes it, reloads the picker and selects its first entry.
            remove.Click += (_, __) =>
            {
                var item = picker.SelectedItem as SavedSession;
                if (item == null) return;
                if (pendingDelete != item.Path)
                {
                    pendingDelete = item.Path;
                    status.Text = Label("再次点击删除以确认。", "Click Delete again to confirm.");
                    return;
                }
                DeleteSession(item.Path);
                picker.ItemsSource = GetSessions();
                picker.Visibility = picker.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                picker.SelectedIndex = 0;
            };

            var storage = AddGroup(page, Label("存储与保留", "Storage and retention"));
            storage.Children.Add(new TextBlock { Text = Label("草稿按 Windows 用户加密，保留 14 天。连接信息仅供核对。", "Drafts are encrypted for your Windows user and kept for 14 days. Connection details are for reference."), TextWrapping = TextWrapping.Wrap });
            storage.Children.Add(new TextBlock { Text = AppPaths.QueryTabsFolder, TextWrapping = TextWrapping.Wrap, Opacity = .8, Margin = new Thickness(0, 4, 0, 0) });
            return page;
        }

        /// <summary>
        /// Sets restoring so the window and text events raised by opening tabs do not schedule
        /// captures, and clears it in finally. A first pass records the paths of open documents and
        /// counts the open untitled drafts by normalized text, so drafts that are already open are
        /// not duplicated.
        /// </summary>
        private static void Restore(
            IEnumerable<Tab> tabs,
            Action<string> report = null)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (dte == null)
            {
                return;
            }
            restoring = true;
            try
            {
                var openPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var existingCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (Document document in dte.Documents)
                {
                    string path = Safe(() => document.FullName);
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        openPaths.Add(path);
                    }
                    var existing = CreateTab(document, null);
                    if (existing?.Text != null && string.IsNullOrEmpty(existing.FilePath))
                    {
                        string normalized = NormalizeText(existing.Text);
                        existingCounts.TryGetValue(normalized, out int count);
                        existingCounts[normalized] = count + 1;
                    }
                }

                EnvDTE.Window activeWindow = null;
                int skipped = 0;
                foreach (var tab in tabs.Take(MaximumTabs))
                {
                    if (tab == null)
                    {
                        continue;
                    }
                    // Without stored text or a saved file there is nothing to rebuild, so the tab
                    // is counted as skipped.
                    if (tab.TextUnavailable && !tab.WasSaved)
                    {
                        skipped++;
                        continue;
                    }
                    // Consumes one matching open draft per restored tab. For example, with two
                    // open drafts "select 1" and three such tabs in the session, the first two are
                    // skipped (2→1→0) and the third opens a new tab.
                    if (string.IsNullOrEmpty(tab.FilePath) && tab.Text != null)
                    {
                        string normalized = NormalizeText(tab.Text);
                        if (existingCounts.TryGetValue(normalized, out int count) && count > 0)
                        {
                            existingCounts[normalized] = count - 1;
                            continue;
                        }
                    }
                    // A null window counts as skipped. The window of the tab that was active is
                    // remembered and activated after the loop, so focus ends on it.
                    var window = RestoreTab(tab, openPaths);
                    if (window == null)
                    {
                        skipped++;
                    }
                    else if (tab.WasActive)
                    {
                        activeWindow = window;
                    }
                }

                try { activeWindow?.Activate(); } catch (Exception) { }
                if (skipped > 0)
                {
                    string message = Label(
                        $"{skipped} 个查询未能恢复。",
                        $"Queries that could not be restored: {skipped}.");
                    if (report != null)
                    {
                        report(message);
                    }
                    else
                    {
                        MessageBox.Show(message, "查询会话 / Query sessions");
                    }
                }
                else if (report != null)
                {
                    report(Label("已处理所选查询。", "Selected queries processed."));
                }
            }
            finally
            {
                restoring = false;
            }
        }

        /// <summary>
        /// Converts CRLF to LF so the same draft matches whatever its line endings; "a\r\nb" and
        /// "a\nb" become equal.
        /// </summary>
        private static string NormalizeText(string text) => text.Replace("\r\n", "\n");

        /// <summary>
        /// Reuses an already open file when the tab was saved or its text matches; otherwise the
        /// saved text goes into a new untitled tab and the open document is left alone. A saved tab
        /// whose file exists is opened from disk unchanged. Every other tab, including unsaved
        /// edits to a named file, becomes a new SQL tab filled from Text, and a tab without text is
        /// skipped.
        /// </summary>
        private static EnvDTE.Window RestoreTab(Tab tab, ISet<string> openPaths)
        {
            if (tab == null)
            {
                return null;
            }

            Document document = null;
            try
            {
                bool hasFile = !string.IsNullOrWhiteSpace(tab.FilePath) && File.Exists(tab.FilePath);
                if (hasFile && openPaths.Contains(tab.FilePath))
                {
                    Document openDocument = FindOpenDocument(tab.FilePath);
                    if (tab.WasSaved || string.Equals(CreateTab(openDocument, null)?.Text, tab.Text, StringComparison.Ordinal))
                    {
                        return openDocument?.ActiveWindow;
                    }
                    hasFile = false;
                }
                if (hasFile && tab.WasSaved)
                {
                    document = dte.ItemOperations.OpenFile(tab.FilePath, EnvDTE.Constants.vsViewKindPrimary)?.Document;
                    openPaths.Add(tab.FilePath);
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(tab.Text))
                    {
                        return null;
                    }
                    document = dte.ItemOperations.NewFile(@"General\SQL File", SafeTitle(tab.Title), EnvDTE.Constants.vsViewKindPrimary)?.Document;
                    hasFile = false;
                }
                // Text is replaced in every case except a saved file opened from disk, whose
                // content already is the saved state.
                if (document != null && !(tab.WasSaved && hasFile))
                {
                    ReplaceText(document, tab.Text ?? string.Empty);
                }
                return document?.ActiveWindow;
            }
            catch (Exception ex)
            {
                LogFailure("A query tab could not be restored", ex);
                return null;
            }
        }

        private static Document FindOpenDocument(string path)
        {
            foreach (Document document in dte.Documents)
            {
                if (string.Equals(Safe(() => document.FullName), path, StringComparison.OrdinalIgnoreCase))
                {
                    return document;
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes the whole buffer, then inserts the text at the start; a document without a text
        /// model is left untouched.
        /// </summary>
        private static void ReplaceText(Document document, string text)
        {
            if (!(document.Object("TextDocument") is TextDocument textDocument))
            {
                return;
            }
            EditPoint start = textDocument.StartPoint.CreateEditPoint();
            start.Delete(textDocument.EndPoint);
            start.Insert(text);
        }

        /// <summary>
        /// Decrypts with the current Windows user's data-protection scope, so only the same user
        /// can read the file; any failure is logged and yields null.
        /// </summary>
        internal static Session ReadSession(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                byte[] protectedBytes = File.ReadAllBytes(path);
                byte[] bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<Session>(Encoding.UTF8.GetString(bytes));
            }
            catch (Exception ex)
            {
                LogFailure("The saved query tab session is invalid", ex);
                return null;
            }
        }

        /// <summary>
        /// Encrypts the JSON into a .tmp file, then swaps it in with File.Replace, which keeps the
        /// previous file as .bak; the first write simply moves it. Exceptions reach the caller,
        /// which logs them.
        /// </summary>
        internal static void WriteSession(string path, Session session)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string staging = path + ".tmp";
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(session));
            File.WriteAllBytes(staging, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            if (File.Exists(path))
            {
                File.Replace(staging, path, path + ".bak", true);
            }
            else
            {
                File.Move(staging, path);
            }
        }

        /// <summary>
        /// Counts a blank path, a temporary query path or a .sql extension, compared without case,
        /// as a SQL document.
        /// </summary>
        private static bool IsSqlDocument(string path)
        {
            return string.IsNullOrWhiteSpace(path) ||
                   QueryTextHistoryStore.IsTemporaryQueryPath(path) ||
                   string.Equals(Path.GetExtension(path), ".sql", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps only the file-name part and ensures a .sql extension: "Report" becomes
        /// "Report.sql", "a.SQL" stays, and a blank title gives "Restored query.sql".
        /// </summary>
        private static string SafeTitle(string title)
        {
            string result = string.IsNullOrWhiteSpace(title) ? "Restored query.sql" : Path.GetFileName(title);
            return result.EndsWith(".sql", StringComparison.OrdinalIgnoreCase) ? result : result + ".sql";
        }

        /// <summary>
        /// Wraps automation getters: a null result or any exception becomes an empty string.
        /// </summary>
        private static string Safe(Func<string> getter)
        {
            try { return getter() ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Clearing the fields makes ScheduleCapture return early and lets Initialize create fresh
        /// timers.
        /// </summary>
        private static void StopTimers()
        {
            snapshotTimer?.Stop();
            restoreTimer?.Stop();
            changeTimer?.Stop();
            changeTimer = null;
            snapshotTimer = null;
            restoreTimer = null;
        }

        /// <summary>
        /// Sends each failure both to the package's debug logger and to the diagnostics report
        /// under the QueryTabs feature.
        /// </summary>
        private static void LogFailure(string message, Exception ex)
        {
            MSSQLToolPackage._logger?.Debug(ex, message);
            FeatureDiagnostics.Report("QueryTabs", message, ex);
        }
    }
}
