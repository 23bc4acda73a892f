using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace MSSQLTool.Results
{
    /// <summary>Hooks the results grids of a query window and adds a "Jump to column" submenu to their context menus.</summary>
    internal static class ResultsGridMenu
    {
        // The grid instance(s) we have already hooked.
        private static readonly HashSet<object> hooked = new HashSet<object>();

        // The grid most recently hooked; used when a context menu opens without a source control.
        [ThreadStatic]
        private static object currentGrid;

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);

        private static object CurrentGrid => currentGrid;

        /// <summary>Hook every results grid under the given results control: the containers' grids first, then the grid found on the control itself.</summary>
        internal static void AttachTo(object sqlResultsControl)
        {
            // Attaching touches WinForms controls and must run on the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AttachTo));
            try
            {
                // A query window may hold more than one results grid: enumerate every one
                // and hook each.
                List<object> grids = new List<object>();
                try
                {
                    // Enumeration failures are caught here on their own, so the control's own grid
                    // is still looked up afterwards.
                    CollectionBase containers = GridAccess.GetGridContainers();
                    if (containers != null)
                    {
                        foreach (object container in containers)
                        {
                            object g = GridAccess.GetNonPublicField(container, "m_grid");
                            // The Contains check skips a grid that two containers share.
                            if (g is Control && !grids.Contains(g))
                            {
                                grids.Add(g);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MSSQLToolPackage._logger?.Info("Results grid menu: could not enumerate the containers: " + ex.Message);
                }

                object single = FindGrid(sqlResultsControl);
                // The grid found on the control is added only if the containers did not already
                // yield it.
                if (single is Control && !grids.Contains(single))
                {
                    grids.Add(single);
                }
                // This happens before any grid exists; a later call can attach once results are
                // shown.
                if (grids.Count == 0)
                {
                    MSSQLToolPackage._logger?.Info("Results grid menu: no results grid to attach to yet.");
                    return;
                }

                foreach (object grid in grids)
                {
                    Attach(grid);
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        internal static void Attach(object grid)
        {
            try
            {
                // HashSet.Add returns false for a grid that is already hooked, so each grid gets
                // only one MouseUp handler, however often AttachTo runs.
                if (grid == null || !hooked.Add(grid))
                {
                    return;
                }
                // This is set before the Control check, so a non-Control grid still becomes the
                // current grid.
                currentGrid = grid;
                System.Windows.Forms.Control c = grid as System.Windows.Forms.Control;
                if (c == null)
                {
                    return;
                }
                // A closed query window disposes its grid, which then leaves the set.
                c.Disposed += (sender, e) => hooked.Remove(grid);

                // A left click inside the results grid brings up the results panel,
                // unless the setting turns that off.
                c.MouseUp += (sender, e) =>
                {
                    // Only the left button opens the panel; right clicks are left to the context
                    // menu.
                    if (e.Button == MouseButtons.Left)
                    {
                        try
                        {
                            SettingsManager.SqlCompletionSettings settings = SettingsManager.GetSqlCompletionSettings();
                            // A missing settings object counts as auto-show enabled.
                            if (settings == null || settings.resultsPanelAutoShow)
                            {
                                ResultsStatsFloatingWindow.ShowOrFocus();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(ex);
                        }
                    }
                };
                InstallMenu(grid);
                MSSQLToolPackage._logger?.Info("Results grid menu: left-click panel hook installed on a results grid.");
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        private static void InstallMenu(object grid)
        {
            Control c = grid as Control;
            if (c == null)
            {
                return;
            }
            // A strip may be shared by several grids, so it is filled at Opening.
            ContextMenuStrip strip = c.ContextMenuStrip;
            if (strip != null)
            {
                // Unsubscribing first keeps the handler attached exactly once when the same strip
                // is installed again.
                strip.Opening -= OnStripOpening;
                strip.Opening += OnStripOpening;
                return;
            }
            // Grids without a strip carry a legacy ContextMenu: fill it on Popup.
            ContextMenu cm = c.ContextMenu;
            if (cm != null)
            {
                // This has the same remove-then-add pattern as the strip, so Popup never fires
                // Fill twice.
                cm.Popup -= OnLegacyPopup;
                cm.Popup += OnLegacyPopup;
            }
        }

        private static void OnStripOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (sender is ContextMenuStrip strip)
                {
                    // A shared strip is filled for the grid it opened on.
                    Fill(strip.Items, strip.SourceControl ?? CurrentGrid);
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        private static void OnLegacyPopup(object sender, EventArgs e)
        {
            try
            {
                if (sender is ContextMenu menu)
                {
                    Fill(menu.MenuItems, menu.SourceControl ?? CurrentGrid);
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        private static void Fill(ToolStripItemCollection items, object grid)
        {
            // With no grid, the menu is left untouched, including any earlier submenu.
            if (grid == null)
            {
                return;
            }
            // Our item from the previous right-click would otherwise survive under the next menu.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                // Our items are found by their fixed Name, so the search works whatever the
                // localized caption is.
                if (items[i] != null && items[i].Name == "MSSQLToolJumpToColumn")
                {
                    items.RemoveAt(i);
                }
            }
            List<string> names = ReadColumnNames(grid);
            // When no column names can be read, no submenu is added, and any old one has already
            // been removed.
            if (names.Count == 0)
            {
                return;
            }
            ToolStripMenuItem submenu = new ToolStripMenuItem(LocalizationManager.T("Jump to column")) { Name = "MSSQLToolJumpToColumn" };
            for (int j = 0; j < names.Count; j++)
            {
                string caption = names[j];
                if (string.IsNullOrWhiteSpace(caption))
                {
                    // An unnamed column keeps its position and says what it is instead.
                    caption = "(column " + (j + 1) + ")";
                }
                // Copying the index gives each Click lambda its own column instead of sharing the
                // loop variable.
                int index = j;
                ToolStripMenuItem item = new ToolStripMenuItem(caption);
                item.Click += (_, __) => Jump(grid, index);
                submenu.DropDownItems.Add(item);
            }
            // The submenu and a separator go at the top of the menu, above the grid's own items.
            items.Insert(0, submenu);
            items.Insert(1, new ToolStripSeparator { Name = "MSSQLToolJumpToColumn" });
        }

        private static void Fill(Menu.MenuItemCollection items, object grid)
        {
            if (grid == null)
            {
                return;
            }
            // Drop our previous submenu.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                MenuItem existing = items[i];
                // The legacy MenuItem has no Name here, so it is matched by its localized caption.
                // Any item with that exact text is removed.
                if (existing != null && existing.Text == LocalizationManager.T("Jump to column"))
                {
                    items.RemoveAt(i);
                }
            }
            List<string> names = ReadColumnNames(grid);
            if (names.Count == 0)
            {
                return;
            }
            MenuItem submenu = new MenuItem(LocalizationManager.T("Jump to column"));
            for (int j = 0; j < names.Count; j++)
            {
                string caption = names[j];
                if (string.IsNullOrWhiteSpace(caption))
                {
                    caption = "(column " + (j + 1) + ")";
                }
                int index = j;
                MenuItem item = new MenuItem(caption);
                item.Click += (_, __) => Jump(grid, index);
                submenu.MenuItems.Add(item);
            }
            items.Add(0, submenu);
        }

        /// <summary>Move the grid to the requested column and park the caret on it.</summary>
        private static void Jump(object grid, int columnIndex)
        {
            if (!(grid is Control c))
            {
                return;
            }
            // BeginInvoke queues the jump to run after the menu's Click handler returns. The
            // simulated keys then go to the grid rather than to the closing menu.
            c.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The first scrollable column is reset to 0 before scrolling, so the target
                    // column is measured from the left edge.
                    GridAccess.SetPropertyValue(grid, "FirstScrollableColumn", 0);
                    bool byScrollMgr = false;
                    try
                    {
                        // Scroll through the grid's own scroll manager, 1-based index first.
                        object scrollMgr = GridAccess.GetNonPublicField(grid, "m_scrollMgr");
                        System.Reflection.MethodInfo ensure = scrollMgr?.GetType()
                            .GetMethod("EnsureColumnIsVisible");
                        if (ensure != null)
                        {
                            // The column index is passed 1-based first (columnIndex + 1), then
                            // 0-based. The first call that does not throw counts as success, so
                            // for the third column this tries 3 and then 2.
                            foreach (int column in new[] { columnIndex + 1, columnIndex })
                            {
                                try
                                {
                                    ensure.Invoke(scrollMgr, new object[] { column, true, true });
                                    byScrollMgr = true;
                                    break;
                                }
                                catch (Exception) { }
                            }
                        }
                    }
                    catch (Exception) { }

                    // Then move the caret by key presses until it is on the target column.
                    // The iteration cap makes this return even when the caret never reaches it.
                    int target = columnIndex;
                    int current = CurrentColumn(grid);
                    // With an unreadable caret the loop starts from column 0, so it presses Right
                    // toward any positive target.
                    if (current < 0)
                    {
                        current = 0; // no readable caret: assume the grid is at its start
                    }
                    int steps = 0;
                    // The loop sends at most 250 key presses, because steps++ is checked before it
                    // increments. The cap ends the loop even if the caret never reports the target
                    // column.
                    while (current != target && steps++ < 250)
                    {
                        PressKey(current < target ? Keys.Right : Keys.Left);
                        // This gives the grid time to handle each key press before the caret is
                        // read again. Each step takes about 90 ms in total, counting the waits
                        // inside PressKey.
                        System.Threading.Thread.Sleep(40);
                        // Pumping messages here lets the grid process the key press and update
                        // SelectedCells before CurrentColumn reads it.
                        Application.DoEvents();
                        int after = CurrentColumn(grid);
                        // A failed read (-1) counts the press as one column moved, so an
                        // unreadable caret stops at the target instead of running on to the cap.
                        if (after >= 0)
                        {
                            current = after;
                        }
                        else
                        {
                            current += current < target ? 1 : -1;
                        }
                    }
                    MSSQLToolPackage._logger?.Info(
                        "Results grid menu: jumped to column " + (columnIndex + 1) +
                        (byScrollMgr ? " (scroll manager)" : " (keys)") + ", caret now on " + (current + 1) + ".");
                }
                catch (Exception ex)
                {
                    Log(ex);
                }
            }));
        }

        /// <summary>Sends one key press and release through keybd_event.</summary>
        private static void PressKey(Keys key)
        {
            // keybd_event sends input to whatever window has focus, not specifically to this grid.
            // Flags 0 is key down and 2 is key up.
            keybd_event((byte)key, 0, 0, UIntPtr.Zero);
            System.Threading.Thread.Sleep(25);
            keybd_event((byte)key, 0, 2, UIntPtr.Zero); // KEYEVENTF_KEYUP
            Application.DoEvents();
            System.Threading.Thread.Sleep(25);
        }

        /// <summary>
        /// The grid's column names, in source order. Primary: the grid storage's schema table.
        /// Fallback: the first non-empty DataTable GridAccess can find.
        /// </summary>
        private static List<string> ReadColumnNames(object grid)
        {
            List<string> names = new List<string>();
            try
            {
                // The public GridStorage property is tried first, then the private field.
                object storage = GridAccess.GetProperty(grid, "GridStorage") ??
                                 GridAccess.GetNonPublicField(grid, "m_gridStorage");
                DataTable schema = storage == null ? null : GridAccess.GetNonPublicField(storage, "m_schemaTable") as DataTable;
                // Without a ColumnName column the schema table is ignored and names stays empty.
                if (schema != null && schema.Columns.Contains("ColumnName"))
                {
                    int ordinal = schema.Columns["ColumnName"].Ordinal;
                    foreach (DataRow row in schema.Rows)
                    {
                        // Null or DBNull names become empty strings, so each row keeps its
                        // position and Fill gives it a "(column n)" caption.
                        names.Add(row[ordinal] == null || row[ordinal] == DBNull.Value ? string.Empty : row[ordinal].ToString());
                    }
                }
            }
            catch (Exception) { }

            // The fallback is used only when the schema table gave no names. It takes the first
            // DataTable that has at least one column, which may not belong to this grid.
            if (names.Count == 0)
            {
                try
                {
                    DataTable source = GridAccess.GetDataTables()?.FirstOrDefault(t => t != null && t.Columns.Count > 0);
                    if (source != null)
                    {
                        names.AddRange(source.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                    }
                }
                catch (Exception) { }
            }

            return names;
        }

        /// <summary>Zero-based column the grid currently has the caret in, or -1 when unknown.</summary>
        private static int CurrentColumn(object grid)
        {
            try
            {
                // The selected cells' X coordinate is 1-based.
                if (GridAccess.GetProperty(grid, "SelectedCells") is IEnumerable selectedCells)
                {
                    foreach (object cell in selectedCells)
                    {
                        if (cell == null)
                        {
                            continue;
                        }
                        object x = GridAccess.GetProperty(cell, "X");
                        if (x != null && int.TryParse(x.ToString(), out int xi))
                        {
                            // X counts from 1, so X = 3 gives column 2. Math.Max maps X = 0 to
                            // column 0 instead of returning a negative index.
                            return Math.Max(0, xi - 1);
                        }
                    }
                }
            }
            catch (Exception) { }
            // -1 means unknown, whether because nothing is selected, no X is readable, or reading
            // threw.
            return -1;
        }

        /// <summary>
        /// The grid control a results control holds: a grid field on the control first,
        /// then the focused grid control.
        /// </summary>
        private static object FindGrid(object resultsControl)
        {
            try
            {
                if (resultsControl != null)
                {
                    // The field names are tried in order, and the first one that holds a Control
                    // wins.
                    foreach (string candidate in new[] { "m_grid", "grid", "m_dataGrid" })
                    {
                        object g = GridAccess.GetNonPublicField(resultsControl, candidate);
                        if (g is Control)
                        {
                            return g;
                        }
                    }
                }
                object viaFocus = null;
                // The focused grid is a fallback; an exception from it is treated as no grid.
                try { viaFocus = GridAccess.GetFocusGridControl(); } catch (Exception) { }
                // Anything that is not a Control is discarded, so callers get a Control or null.
                return viaFocus is Control ? viaFocus : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Log(Exception ex)
        {
            MSSQLToolPackage._logger?.Debug(ex, "Results grid menu failed.");
        }
    }
}
