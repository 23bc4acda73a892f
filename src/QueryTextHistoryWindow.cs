/*
 * Hosts a tool window pane whose content is a WinForms control for browsing a store of captured
 * query texts: the filter row is turned into a QueryTextHistoryFilter, QueryTextHistoryStore
 * returns matching groups, and selecting a group loads its versions, whose selection in turn fills
 * the text box. List selection drives that chain through SelectedIndexChanged handlers, so code
 * that selects an item also refreshes the panes below it. Deletes and imports end by calling
 * Search again. The import field holds the cancellation source of a running import; it is set on
 * the UI thread and cleared there by the import's completion callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;

namespace MSSQLTool
{
    /// <summary>
    /// The "Query History" tool window (command 4165). The fixed GUID identifies it to the shell.
    /// Its content is a WinForms control, handed to the shell through <see cref="Window"/>.
    /// </summary>
    [Guid("50fc793a-5ddb-4507-bee1-2acf521fe235")]
    public sealed class QueryTextHistoryWindow : ToolWindowPane
    {
        /// <summary>
        /// Created with the pane and disposed in Dispose, so the pane owns the control for its
        /// whole life.
        /// </summary>
        private readonly QueryTextHistoryControl control = new QueryTextHistoryControl();

        public QueryTextHistoryWindow() : base(null)
        {
            Caption = LocalizationManager.T("Query History");
        }

        /// <summary>
        /// The shell hosts whatever this returns, here the one control created above.
        /// </summary>
        public override IWin32Window Window
        {
            get { return control; }
        }

        protected override void Dispose(bool disposing)
        {
            // The control is disposed only on an explicit dispose, never from a finalizer.
            if (disposing) control.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Filters the captured query texts, lists one row per group, shows the versions of the
    /// selected group and the text of the selected version, and imports another tool's history.
    /// </summary>
    internal sealed class QueryTextHistoryControl : UserControl
    {
        /// <summary>
        /// Caps how many groups one search loads; the status line shows this count against
        /// CountGroups, so a cut list reads as, for example, "1000 of 2350 queries".
        /// </summary>
        private const int GroupLimit = 1000;
        /// <summary>
        /// Caps how many versions ShowVersions loads for one group.
        /// </summary>
        private const int VersionLimit = 500;

        internal readonly TextBox words = new TextBox { Width = 200 };
        private readonly ComboBox server = new ComboBox { Width = 150 };
        private readonly ComboBox database = new ComboBox { Width = 150 };
        /// <summary>
        /// Both date pickers start unchecked, and Filter sends a bound only when the box is ticked,
        /// taking the date part alone.
        /// </summary>
        private readonly DateTimePicker from = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 120 };
        private readonly DateTimePicker to = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 120 };
        /// <summary>
        /// DropDownList keeps SelectedIndex aligned with Sources, so its items must stay in the
        /// same order as that array.
        /// </summary>
        private readonly ComboBox source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        internal readonly ListView groups = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        internal readonly ListView versions = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        internal readonly TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9f) };
        private readonly Button importButton = new Button { AutoSize = true };
        private readonly Button cancelButton = new Button { AutoSize = true, Enabled = false };
        private readonly ProgressBar progress = new ProgressBar { Width = 120, Height = 20 };
        private readonly Label status = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        /// <summary>
        /// The cancellation source of the import in progress, or null when none is running; the
        /// cancel button and Disposed both cancel through it.
        /// </summary>
        private CancellationTokenSource import;

        // The source values the store filters on, in the order of the source list.
        private static readonly string[] Sources = { string.Empty, "editor", "SQL Prompt" };

        public QueryTextHistoryControl()
        {
            Dock = DockStyle.Fill;
            BackColor = SystemColors.Window;
            // Item i maps to Sources[i]: "All sources" to string.Empty, "Editor" to "editor" and
            // "SQL Prompt" to itself.
            source.Items.AddRange(new object[] { LocalizationManager.T("All sources"), LocalizationManager.T("Editor"), "SQL Prompt" });
            source.SelectedIndex = 0;

            var search = new Button { Text = LocalizationManager.T("Search"), AutoSize = true };
            search.Click += (_, __) => Search();
            // SuppressKeyPress keeps the Enter key from reaching the text box, so Enter only runs
            // the search.
            words.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Search(); } };
            var filters = Row(Caption("Words"), words, Caption("Server"), server, Caption("Database"), database,
                Caption("From"), from, Caption("To"), to, Caption("Source"), source, search);

            var open = new Button { Text = LocalizationManager.T("Open in new query window"), AutoSize = true };
            var deleteVersion = new Button { Text = LocalizationManager.T("Delete version"), AutoSize = true };
            var deleteGroup = new Button { Text = LocalizationManager.T("Delete query"), AutoSize = true };
            importButton.Text = LocalizationManager.T("Import SQL Prompt history...");
            cancelButton.Text = LocalizationManager.T("Cancel import");
            // The same handler serves a double-click on a version.
            open.Click += OpenSelected;
            deleteVersion.Click += (_, __) => DeleteSelectedVersion();
            deleteGroup.Click += (_, __) => DeleteSelectedGroup();
            importButton.Click += (_, __) => ChooseAndImport();
            // The null check matters because import is null outside a running import.
            cancelButton.Click += (_, __) => import?.Cancel();
            var actions = Row(open, deleteVersion, deleteGroup, importButton, cancelButton, progress, status);

            groups.Columns.Add(LocalizationManager.T("Title"), 180);
            groups.Columns.Add(LocalizationManager.T("Kind"), 90);
            groups.Columns.Add(LocalizationManager.T("Connection"), 180);
            groups.Columns.Add(LocalizationManager.T("Versions"), 60);
            groups.Columns.Add(LocalizationManager.T("Last seen"), 130);
            groups.Columns.Add(LocalizationManager.T("Preview"), 400);
            versions.Columns.Add(LocalizationManager.T("Last seen"), 130);
            versions.Columns.Add(LocalizationManager.T("Captures"), 60);
            versions.Columns.Add(LocalizationManager.T("Source"), 100);
            versions.Columns.Add(LocalizationManager.T("Preview"), 300);
            // Search selects a group row, which lands here and reloads the version list.
            groups.SelectedIndexChanged += (_, __) => ShowVersions();
            // An empty selection clears the text pane instead of leaving the old text.
            versions.SelectedIndexChanged += (_, __) => text.Text = SelectedVersion()?.QueryText ?? string.Empty;
            versions.DoubleClick += OpenSelected;

            // Groups on the upper half; the versions and the selected text share the lower half.
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            // Groups span both columns of the top row; in the bottom row the versions take 40% of
            // the width and the text 60%.
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            main.Controls.Add(groups, 0, 0);
            main.SetColumnSpan(groups, 2);
            main.Controls.Add(versions, 0, 1);
            main.Controls.Add(text, 1, 1);
            // Docking is laid out from the last added control back, so filters take the top edge
            // first, actions sit below it, and main fills the rest; changing the order of these
            // adds moves the rows.
            Controls.Add(main);
            Controls.Add(actions);
            Controls.Add(filters);

            // Facets load before the first search, so the server and database lists are filled
            // when results appear.
            Load += (_, __) => { LoadFacets(); Search(); };
            // Cancels a running import when the control goes away; the worker also checks
            // IsDisposed before posting back.
            Disposed += (_, __) => import?.Cancel();
        }

        private static Label Caption(string english)
        {
            // Takes English text and localizes it, with top padding that lines the label up with
            // the inputs beside it.
            return new Label { Text = LocalizationManager.T(english), AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        }

        private static FlowLayoutPanel Row(params Control[] controls)
        {
            // Docked to the top and auto-sized, the row grows in height when its controls wrap.
            var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 4, 4, 0), WrapContents = true };
            row.Controls.AddRange(controls);
            return row;
        }

        /// <summary>Refills the server and database lists; typed values stay as they are.</summary>
        private void LoadFacets()
        {
            List<string> servers, databases;
            string error;
            QueryTextHistoryStore.GetFacets(out servers, out databases, out error);
            Fill(server, servers);
            Fill(database, databases);
            // Only an error replaces the status text; a successful refresh leaves the current
            // message.
            if (error != null) status.Text = error;
        }

        private static void Fill(ComboBox box, List<string> values)
        {
            // The typed text is saved before Clear and put back afterwards, so a value not in the
            // new list, such as "dev", stays in the box; the blank first item lets the user pick
            // an empty value.
            string typed = box.Text;
            box.Items.Clear();
            box.Items.Add(string.Empty);
            foreach (string value in values) box.Items.Add(value);
            box.Text = typed;
        }

        private QueryTextHistoryFilter Filter()
        {
            return new QueryTextHistoryFilter
            {
                Text = words.Text,
                Server = server.Text,
                Database = database.Text,
                From = from.Checked ? from.Value.Date : (DateTime?)null,
                To = to.Checked ? to.Value.Date : (DateTime?)null,
                Source = Sources[Math.Max(0, source.SelectedIndex)]
            };
        }

        /// <summary>Lists the groups that match the filter, newest first.</summary>
        internal void Search()
        {
            string error;
            var filter = Filter();
            List<QueryTextHistoryGroup> found = QueryTextHistoryStore.SearchGroups(filter, GroupLimit, out error);
            // The group that was selected stays selected (after a delete, for example).
            string selected = SelectedGroup()?.GroupKey;
            ListViewItem reselect = null;
            // EndUpdate sits in finally, so the list repaints even if filling it throws.
            groups.BeginUpdate();
            try
            {
                groups.Items.Clear();
                foreach (QueryTextHistoryGroup group in found)
                {
                    var item = new ListViewItem(group.DisplayTitle) { Tag = group };
                    item.SubItems.Add(group.KindText);
                    item.SubItems.Add(group.ConnectionText);
                    item.SubItems.Add(group.VersionText);
                    // "g" is the current culture's short date with short time.
                    item.SubItems.Add(group.LastSeenAt.ToString("g"));
                    item.SubItems.Add(group.Preview);
                    groups.Items.Add(item);
                    if (group.GroupKey == selected) reselect = item;
                }
            }
            finally
            {
                groups.EndUpdate();
            }
            // Selecting a row fires the handler that loads its versions; with no rows,
            // ShowVersions is called directly so the version list and text are cleared.
            if (groups.Items.Count > 0) (reselect ?? groups.Items[0]).Selected = true;
            else ShowVersions();
            // An error from SearchGroups wins; otherwise CountGroups runs only for the message,
            // and its own error is not displayed.
            status.Text = error ?? LocalizationManager.Format("{0} of {1} queries", found.Count,
                QueryTextHistoryStore.CountGroups(filter, out error));
        }

        private QueryTextHistoryGroup SelectedGroup()
        {
            // Rows carry their group in Tag, so selection maps straight back to the store's
            // object.
            return groups.SelectedItems.Count == 0 ? null : groups.SelectedItems[0].Tag as QueryTextHistoryGroup;
        }

        private QueryTextHistoryEntry SelectedVersion()
        {
            return versions.SelectedItems.Count == 0 ? null : versions.SelectedItems[0].Tag as QueryTextHistoryEntry;
        }

        private void ShowVersions()
        {
            versions.BeginUpdate();
            try
            {
                // Both panes are cleared before the early return, so an empty group selection
                // leaves nothing stale; finally still runs EndUpdate.
                versions.Items.Clear();
                text.Text = string.Empty;
                QueryTextHistoryGroup group = SelectedGroup();
                if (group == null) return;
                string error;
                foreach (QueryTextHistoryEntry entry in QueryTextHistoryStore.SearchVersions(group.GroupKey, VersionLimit, out error))
                {
                    var item = new ListViewItem(entry.LastSeenAt.ToString("g")) { Tag = entry };
                    item.SubItems.Add(entry.CaptureCount.ToString());
                    item.SubItems.Add(entry.Source);
                    item.SubItems.Add(entry.Preview);
                    versions.Items.Add(item);
                }
                if (error != null) status.Text = error;
            }
            finally
            {
                versions.EndUpdate();
            }
            // Selecting the newest-listed version fires its handler, which fills the text pane.
            if (versions.Items.Count > 0) versions.Items[0].Selected = true;
        }

        private void OpenSelected(object sender, EventArgs e)
        {
            // DTE calls must run on the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread();
            // With no version selected, the group's latest text is opened instead.
            string query = SelectedVersion()?.QueryText ?? SelectedGroup()?.Latest?.QueryText;
            if (string.IsNullOrEmpty(query)) return;
            try
            {
                OpenInNewQueryWindow(query);
            }
            catch (Exception ex)
            {
                // Failures are logged and shown in the status line rather than thrown into the
                // shell.
                MSSQLToolPackage._logger?.Error(ex, "Could not open the query in a new window");
                status.Text = ex.Message;
            }
        }

        /// <summary>A new SQL document, as the tab restore opens one, with the text in it.</summary>
        private static void OpenInNewQueryWindow(string query)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var dte = Package.GetGlobalService(typeof(DTE)) as DTE2;
            // Every step is null-conditional, so a missing DTE, file or document ends quietly
            // without inserting anything.
            Document document = dte?.ItemOperations.NewFile(@"General\SQL File", string.Empty, EnvDTE.Constants.vsViewKindPrimary)?.Document;
            // The new document is empty, so inserting at its start point leaves exactly the query
            // text.
            if (document?.Object("TextDocument") is TextDocument textDocument)
                textDocument.StartPoint.CreateEditPoint().Insert(query);
        }

        private void DeleteSelectedVersion()
        {
            QueryTextHistoryEntry entry = SelectedVersion();
            // A missing selection or a "No" answer returns without touching the store.
            if (entry == null || !Confirm("Delete the selected version?")) return;
            string error;
            // After a successful delete, Search reselects the same group by key, which now shows
            // one version fewer.
            if (!QueryTextHistoryStore.Delete(entry.Id, out error)) status.Text = error;
            else Search();
        }

        private void DeleteSelectedGroup()
        {
            QueryTextHistoryGroup group = SelectedGroup();
            if (group == null || !Confirm("Delete the selected query with all its versions?")) return;
            string error;
            // The deleted key is no longer found, so Search falls back to selecting the first
            // group.
            if (!QueryTextHistoryStore.DeleteGroup(group.GroupKey, out error)) status.Text = error;
            else Search();
        }

        private bool Confirm(string english)
        {
            // The box is modal and owned by this control; only Yes confirms.
            return MessageBox.Show(this, LocalizationManager.T(english), LocalizationManager.T("Query History"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        private void ChooseAndImport()
        {
            using (var dialog = new OpenFileDialog
            {
                Title = LocalizationManager.T("Import SQL Prompt history"),
                Filter = LocalizationManager.T("SQLite databases") + " (*.db;*.sqlite;*.sqlite3)|*.db;*.sqlite;*.sqlite3|"
                         + LocalizationManager.T("All files") + " (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) Import(dialog.FileName);
            }
        }

        /// <summary>
        /// Imports on a worker thread; progress and the result come back to this control, and
        /// Cancel import rolls the whole import back.
        /// </summary>
        private void Import(string path)
        {
            // Each import gets a fresh source, and the field points to it so Cancel import reaches
            // this run.
            var cancellation = new CancellationTokenSource();
            import = cancellation;
            // The buttons swap, so the UI allows one import at a time and offers cancel only while
            // it runs.
            importButton.Enabled = false;
            cancelButton.Enabled = true;
            progress.Value = 0;
            // Progress<T> captures the UI thread's synchronization context here, so this callback
            // runs on the UI thread even though reports come from the worker.
            var reporter = new Progress<QueryTextHistoryStore.QueryTextImportProgress>(state =>
            {
                // Percent has to stay within the bar's default 0 to 100 range, or setting Value
                // throws.
                progress.Value = state.Percent;
                status.Text = LocalizationManager.Format("Importing {0}: {1} rows read, {2} imported, {3} skipped",
                    state.Table, state.RowsScanned, state.Imported, state.Skipped);
            });
            _ = Task.Run(() =>
            {
                int imported, skipped;
                string error;
                bool ok = QueryTextHistoryStore.ImportSqlPrompt(path, reporter, cancellation.Token, out imported, out skipped, out error);
                // The message is built on the worker; a failure without error text gets a generic
                // message.
                string message = ok
                    ? LocalizationManager.Format("Imported {0} queries, {1} already present.", imported, skipped)
                    : LocalizationManager.T(error ?? "The import failed.");
                // Skips the UI update once the control is disposed, because posting to it would
                // fail then.
                if (IsDisposed) return;
                // BeginInvoke moves the completion work to the UI thread, where the controls and
                // the import field may be touched.
                BeginInvoke(new Action(() =>
                {
                    import = null;
                    importButton.Enabled = true;
                    cancelButton.Enabled = false;
                    // Only success fills the bar; after a failure or cancel, it keeps its last
                    // reported value.
                    if (ok) progress.Value = 100;
                    // Facets and groups reload so imported servers, databases and queries appear;
                    // the status is set last so the import message replaces Search's count.
                    LoadFacets();
                    Search();
                    status.Text = message;
                }));
            });
        }
    }
}
