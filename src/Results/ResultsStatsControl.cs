/*
 * A statistics and navigation panel for the focused results grid: it shows row, column and cell
 * totals and Count, Sum, Average, Min, Max and Distinct for the selected cells, and it can freeze
 * leading columns, jump to a column by name and step through cells containing a value. A 300 ms
 * DispatcherTimer runs only while the control is loaded and visible and calls Refresh. Refresh
 * takes the first DataTable with columns from GridAccess, finds the WinForms grid by reflection,
 * reads its selection and redraws only when the table or range changed. The table and grid are
 * cached in fields, so the buttons still work after a click has moved focus into this panel.
 * Locate and Find give focus back to the grid, read its caret and move it with synthetic arrow key
 * presses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MSSQLTool.Results
{
    /// <summary>
    /// A statistics panel for the active Results window. It reads the result's DataTable, so it
    /// counts every loaded row, not only the area visible inside the viewport. It also freezes
    /// leading columns, locates a column by name and finds a value in the grid.
    /// </summary>
    public sealed class ResultsStatsControl : UserControl, IDisposable
    {
        /// <summary>
        /// Heading line. Refresh writes the row, column and cell totals or the no-result message
        /// here.
        /// </summary>
        private readonly TextBlock selectionText = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        };

        /// <summary>
        /// Lists the names of the columns in the current range; it is emptied when no table is
        /// available.
        /// </summary>
        private readonly TextBlock columnText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };

        /// <summary>
        /// Maps each English key (Count, Sum, Average, Min, Max, Distinct) to its value TextBlock.
        /// AddRow fills it in the constructor and Refresh indexes it by the same literal keys, so a
        /// new statistic needs both an AddRow call and a Refresh assignment.
        /// </summary>
        private readonly Dictionary<string, TextBlock> values = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        /// <summary>
        /// FreezeColumns parses this text and clamps it to 0..20; text that is not a number parses
        /// as 0, which unfreezes.
        /// </summary>
        private readonly TextBox freezeCount = new TextBox { Height = 24, Width = 46, Text = "0", VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Editable so the user can type a partial name; text search is off so the combo does not
        /// autocomplete over typed text while FilterColumns swaps its ItemsSource.
        /// </summary>
        private readonly ComboBox columnBox = new ComboBox
        {
            Height = 24, Width = 150, IsEditable = true, IsTextSearchEnabled = false, VerticalContentAlignment = VerticalAlignment.Center
        };
        // Keeps the column filter from running while the column list is being reset.
        private bool suppressColumnFilter;
        // Results of the last find, surviving a mouse-click hand-off to the grid.
        private readonly List<object[]> matches = new List<object[]>();
        /// <summary>
        /// Index of the last match shown; -1 means the next step lands on 0 because FindValue
        /// advances with (cursor + 1) % count.
        /// </summary>
        private int matchCursor = -1;
        /// <summary>
        /// The needle the matches were built for. It is compared ordinally, so changing only the
        /// letter case forces a rescan even though the scan itself ignores case.
        /// </summary>
        private string lastNeedle = string.Empty;
        /// <summary>
        /// Text searched for by FindValue, trimmed before use.
        /// </summary>
        private readonly TextBox valueBox = new TextBox { Height = 24, Width = 120, VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Feedback from Locate and Find: the target, the match position and where the caret ended
        /// up.
        /// </summary>
        private readonly TextBlock foundText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 11, Opacity = 0.8, Margin = new Thickness(0, 4, 0, 0)
        };

        /// <summary>
        /// Shows the freeze outcome or the notice that whole-table statistics are skipped; cleared
        /// when statistics are computed.
        /// </summary>
        private readonly TextBlock status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Opacity = 0.75, FontSize = 11, Margin = new Thickness(0, 4, 0, 0)
        };

        /// <summary>
        /// The table Refresh last worked on; LocateColumn and FindValue read it and report no
        /// result set while it is still null.
        /// </summary>
        private DataTable table;
        private DataTable cachedTable;                  // last table seen, reused while reading it if the focus has moved away
        private object cachedGrid;                      // grid we located at least once, reused even while focus is elsewhere
        /// <summary>
        /// Together with the four last* bounds below, this forms the change check that lets a timer
        /// tick return early.
        /// </summary>
        private DataTable lastTable;
        /// <summary>
        /// Null while stopped; StartTimer and StopTimer use null as the flag, so repeated Loaded or
        /// IsVisibleChanged events never create a second timer.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Full merged name list built by UpdateColumns; FilterColumns narrows from it and
        /// ResetColumnSearch restores it.
        /// </summary>
        private List<string> allColumns = new List<string>();
        /// <summary>
        /// The column names joined with '|'; while unchanged, UpdateColumns leaves the combo's
        /// items and typed text alone.
        /// </summary>
        private string lastColumnSignature = string.Empty;
        // Selection state from the last refresh, so the timer does not redraw (and reset the combo filter) every tick.
        private int lastRowFrom = -1, lastRowTo = -1, lastColumnFrom = -1, lastColumnTo = -1;
        // Path data for the Freeze, Locate and Find icon buttons.
        private const string PinIcon = "M16,12V4H17V2H7V4H8V12L6,14V16H11.2V22H12.8V16H18V14L16,12Z";
        private const string CrosshairIcon = "M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2M12,4A8,8 0 0,1 20,12A8,8 0 0,1 12,20A8,8 0 0,1 4,12A8,8 0 0,1 12,4M12,10A2,2 0 0,0 10,12A2,2 0 0,0 12,14A2,2 0 0,0 14,12A2,2 0 0,0 12,10Z";
        private const string SearchIcon = "M9.5,3A6.5,6.5 0 0,1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0 0,1 3,9.5A6.5,6.5 0 0,1 9.5,3M9.5,5C7,5 5,7 5,9.5C5,12 7,14 9.5,14C12,14 14,12 14,9.5C14,7 12,5 9.5,5Z";

        /// <summary>
        /// Builds the whole tree in code: summary lines, a label/value grid, a separator, then the
        /// freeze, locate and find rows and the status line, all inside a vertical ScrollViewer.
        /// </summary>
        public ResultsStatsControl()
        {
            // Looked up once with TryFindResource, so this background keeps the value found at
            // construction; the icons use SetResourceReference instead and follow later theme
            // changes.
            Background = (Brush)Application.Current?.TryFindResource("ToolThemeBackgroundBrush") ?? Brushes.Transparent;
            var panel = new StackPanel { Margin = new Thickness(12, 10, 12, 10) };
            panel.Children.Add(selectionText);
            panel.Children.Add(columnText);

            // Grid, not UniformGrid: the latter charges the longest value's full width to every
            // label/value pair, which made column 2 collapse whenever column 1 was long.
            var grid = new Grid();
            // Labels get a fixed 70 px column; the star column takes the remaining width and the
            // values are right-aligned inside it.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Each call passes the English key, used both as the values key and as the
            // localization key, plus the Chinese label shown when IsChinese is set.
            AddRow(grid, 0, "Count", "数量");
            AddRow(grid, 1, "Sum", "合计");
            AddRow(grid, 2, "Average", "平均");
            AddRow(grid, 3, "Min", "最小");
            AddRow(grid, 4, "Max", "最大");
            AddRow(grid, 5, "Distinct", "去重");
            panel.Children.Add(grid);
            panel.Children.Add(new Border
            {
                Height = 1, Margin = new Thickness(0, 10, 0, 6),
                Background = (Brush)Application.Current?.TryFindResource("ToolThemeSubtleBorderBrush") ?? Brushes.LightGray
            });
            // WrapPanel lets the label, box and buttons drop to a new line when the tool window is
            // narrow.
            var freezeRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            freezeRow.Children.Add(new TextBlock
            {
                Text = LocalizationManager.T("Freeze first N columns:"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });
            freezeRow.Children.Add(freezeCount);
            // SQL Server's result grid supports FirstScrollableColumn: one or more columns stay on screen while the rest scroll horizontally.
            var freezeButton = CreateIconButton("Freeze", PinIcon);
            freezeButton.Click += (_, __) => FreezeColumns();
            freezeRow.Children.Add(freezeButton);
            var unfreezeButton = CreateIconButton("Unfreeze", PinIcon, slashed: true);
            // Setting the box to "0" first makes FreezeColumns read 0 and write
            // FirstScrollableColumn = 0, which also leaves the box showing the current state.
            unfreezeButton.Click += (_, __) => { freezeCount.Text = "0"; FreezeColumns(); };
            freezeRow.Children.Add(unfreezeButton);
            panel.Children.Add(freezeRow);

            var locateRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            locateRow.Children.Add(new TextBlock
            {
                Text = LocalizationManager.T("Locate column:"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });
            // ComboBox has no TextChanged event of its own, so this listens for the routed
            // TextBoxBase.TextChanged that bubbles up from the combo's inner editable text box.
            columnBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, __) =>
            {
                // UpdateColumns and ResetColumnSearch raise this flag while they assign Text
                // themselves; without it, clearing the text would run FilterColumns and reopen the
                // dropdown.
                if (!suppressColumnFilter) FilterColumns();
            }));
            locateRow.Children.Add(columnBox);
            // Locate and Find reuse their row label's key as the tooltip key.
            var locateButton = CreateIconButton("Locate column:", CrosshairIcon);
            locateButton.Click += (_, __) => LocateColumn();
            locateRow.Children.Add(locateButton);
            panel.Children.Add(locateRow);

            var findRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            findRow.Children.Add(new TextBlock
            {
                Text = LocalizationManager.T("Find value:"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });
            findRow.Children.Add(valueBox);
            var findButton = CreateIconButton("Find value:", SearchIcon);
            findButton.Click += (_, __) => FindValue();
            findRow.Children.Add(findButton);
            panel.Children.Add(findRow);
            panel.Children.Add(foundText);

            // PreviewMouseDown, not MouseDown, so the panel is activated even when a child marks the event handled.
            PreviewMouseDown += (_, __) => ActivatePanel();
            // A click on either input activates the hosting window and then forces keyboard focus
            // into that box.
            columnBox.PreviewMouseLeftButtonDown += (_, __) => ActivateInput(columnBox);
            valueBox.PreviewMouseLeftButtonDown += (_, __) => ActivateInput(valueBox);
            panel.Children.Add(status);

            // The ScrollViewer adds a vertical scroll bar only when the panel is taller than the
            // window.
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Do not run while the tool window is hidden: FindGrid -> GetFocusGridControl touches the
            // editor UI, and starting a timer on every ToolWindowPane instantiation slowed startup.
            Loaded += (_, __) => StartTimer();
            // Stopping on Unloaded keeps a closed or docked-away window from polling.
            Unloaded += (_, __) => StopTimer();
            // Showing the window also refreshes at once, so the panel does not wait a full 300 ms
            // tick before showing current values.
            IsVisibleChanged += (_, __) =>
            {
                if (IsVisible) { StartTimer(); Refresh(); }
                else StopTimer();
            };
        }

        /// <summary>
        /// Brings the hosting window to the front when it is not active. This runs on every mouse
        /// down, so any failure is only logged at Debug level.
        /// </summary>
        private void ActivatePanel()
        {
            try
            {
                var window = Window.GetWindow(this);
                if (window != null && !window.IsActive) window.Activate();
            }
            catch (Exception exception)
            {
                MSSQLToolPackage._logger?.Debug(exception, "Could not activate the statistics panel.");
            }
        }

        /// <summary>
        /// Activates the window first, then focuses the box; Keyboard.Focus is the second attempt
        /// when UIElement.Focus returns false.
        /// </summary>
        private void ActivateInput(FrameworkElement input)
        {
            ActivatePanel();
            try
            {
                if (input != null && !input.Focus()) Keyboard.Focus(input);
            }
            catch (Exception exception)
            {
                MSSQLToolPackage._logger?.Debug(exception, "Could not focus the statistics input.");
            }
        }

        /// <summary>
        /// Performs Backspace (back true) or Delete in whichever input has focus. It returns false
        /// only when neither input has focus, so the caller can pass the key on; otherwise it
        /// returns true, even at the text edge or after an exception. Example: "select top 10" with
        /// the caret at 13 and Ctrl+Backspace removes "10", leaving "select top " with the caret at
        /// 11.
        /// </summary>
        internal bool TryHandleDeleteKey(bool back)
        {
            var textBox = GetFocusedInputTextBox();
            if (textBox == null) return false;
            try
            {
                // A selection is removed whole, whatever the direction or Ctrl state.
                if (textBox.SelectionLength > 0)
                {
                    textBox.SelectedText = string.Empty;
                    return true;
                }

                var caret = textBox.CaretIndex;
                var control = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                if (back)
                {
                    // Backspace at position 0 changes nothing but still counts as handled.
                    if (caret <= 0) return true;
                    var length = control ? PreviousWordLength(textBox.Text, caret) : 1;
                    textBox.Select(caret - length, length);
                    textBox.SelectedText = string.Empty;
                    textBox.CaretIndex = caret - length;
                }
                else
                {
                    // Delete at the end of the text changes nothing but still counts as handled.
                    if (caret >= textBox.Text.Length) return true;
                    var length = control ? NextWordLength(textBox.Text, caret) : 1;
                    textBox.Select(caret, length);
                    textBox.SelectedText = string.Empty;
                    textBox.CaretIndex = caret;
                }
            }
            catch (Exception exception)
            {
                MSSQLToolPackage._logger?.Debug(exception, "Could not delete text in the statistics input.");
            }
            return true;
        }

        /// <summary>
        /// The value box is returned directly. For the combo, the inner PART_EditableTextBox comes
        /// from its template; ApplyTemplate makes sure the part exists before FindName. Returns
        /// null when neither input has focus or the part cannot be found.
        /// </summary>
        private TextBox GetFocusedInputTextBox()
        {
            if (valueBox.IsKeyboardFocusWithin) return valueBox;
            if (!columnBox.IsKeyboardFocusWithin) return null;
            try
            {
                columnBox.ApplyTemplate();
                return columnBox.Template?.FindName("PART_EditableTextBox", columnBox) as TextBox;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Walks left over the whitespace before the caret, then over the word before that. The
        /// result is at least 1, so a call always removes a character. Example: "ab  " with the
        /// caret at 4 skips two spaces to 2, then "ab" to 0, and returns 4.
        /// </summary>
        private static int PreviousWordLength(string text, int caret)
        {
            var start = caret;
            while (start > 0 && char.IsWhiteSpace(text[start - 1])) start--;
            while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
            return Math.Max(1, caret - start);
        }

        /// <summary>
        /// Mirror of PreviousWordLength. Example: "foo bar" with the caret at 3 skips the space to
        /// 4, then "bar" to 7, and returns 4, so Ctrl+Delete removes " bar".
        /// </summary>
        private static int NextWordLength(string text, int caret)
        {
            var end = caret;
            while (end < text.Length && char.IsWhiteSpace(text[end])) end++;
            while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
            return Math.Max(1, end - caret);
        }

        private void AddRow(Grid grid, int row, string key, string label)
        {
            // Auto height, so each row is as tall as its text.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var labelBlock = new TextBlock
            {
                Text = (LocalizationManager.IsChinese ? label : LocalizationManager.T(key)) + ":", Opacity = 0.75,
                Margin = new Thickness(0, 1, 8, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(labelBlock, row); Grid.SetColumn(labelBlock, 0);
            grid.Children.Add(labelBlock);
            // The value starts as "-", the same placeholder Clear and Refresh use when nothing is
            // computed.
            var valueBlock = new TextBlock
            {
                Text = "-", FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 13, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 1, 0, 3),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetRow(valueBlock, row); Grid.SetColumn(valueBlock, 1);
            grid.Children.Add(valueBlock);
            // Indexer assignment, so a repeated key would replace the earlier block in the map
            // while both stay in the grid.
            values[key] = valueBlock;
        }

        /// <summary>Icon-only button with a localized tooltip.
        ///  <paramref name="slashed"/> adds a diagonal bar for toggle actions that have an off state.</summary>
        private static Button CreateIconButton(string tooltipKey, string pathData, bool slashed = false)
        {
            // The localized text serves as both tooltip and automation name, giving the icon-only
            // button a readable name.
            var tooltip = LocalizationManager.T(tooltipKey);
            var icon = CreateIconPath(pathData);
            FrameworkElement content = icon;
            if (slashed)
            {
                var slash = new Line
                {
                    X1 = 1.5, Y1 = 12.5, X2 = 12.5, Y2 = 1.5, StrokeThickness = 1.8,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, SnapsToDevicePixels = true
                };
                // The resource reference keeps the stroke tracking theme changes. If it resolves
                // to nothing, a direct value replaces the reference, with black when the key is
                // found nowhere.
                slash.SetResourceReference(Line.StrokeProperty, "ToolThemeForegroundBrush");
                if (slash.Stroke == null)
                    slash.Stroke = (Brush)Application.Current?.TryFindResource("ToolThemeForegroundBrush") ?? Brushes.Black;
                // A 14×14 grid stacks the icon and the slash. The line's 1.5–12.5 coordinates sit
                // inside that box and run from lower left to upper right.
                content = new Grid { Width = 14, Height = 14, Children = { icon } };
                ((Grid)content).Children.Add(slash);
            }

            var button = new Button
            {
                Content = content,
                Width = 30, Height = 24, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0), ToolTip = tooltip
            };
            // Screen readers read this name, since the button has no text content.
            AutomationProperties.SetName(button, tooltip);
            return button;
        }

        /// <summary>Path data drawn as a themed WPF path.</summary>
        private static System.Windows.Shapes.Path CreateIconPath(string pathData)
        {
            // Geometry.Parse reads the path mini-language string; Stretch.Uniform scales whatever
            // size the data was drawn at into 14×14 without distortion.
            var path = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(pathData),
                Stretch = Stretch.Uniform, Width = 14, Height = 14, SnapsToDevicePixels = true,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            path.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "ToolThemeForegroundBrush");
            if (path.Fill == null)
                path.Fill = (Brush)Application.Current?.TryFindResource("ToolThemeForegroundBrush") ?? Brushes.Black;
            return path;
        }

        private void StartTimer()
        {
            if (timer != null) return;
            // Each tick calls Refresh on the UI thread; the early return in Refresh keeps
            // unchanged ticks cheap.
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // Exceptions from a tick are swallowed so a failing read never tears down the
            // dispatcher loop.
            timer.Tick += (_, __) => { try { Refresh(); } catch (Exception) { } };
            timer.Start();
        }

        private void StopTimer()
        {
            if (timer == null) return;
            timer.Stop();
            // Dropping the reference lets a later StartTimer build a fresh timer.
            timer = null;
        }

        internal void Refresh()
        {
            // Refresh reads WPF and WinForms controls, so it must run on the UI thread; both the
            // timer and the visibility handler call it there.
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(Refresh));
            try
            {
                var tables = GridAccess.GetDataTables();
                // Only the first table with at least one column counts; a null list also leaves
                // current null.
                var current = tables?.FirstOrDefault(t => t != null && t.Columns.Count > 0);
                // Keep counting the last table while the focus/selected results tab is elsewhere.
                if (current == null) { current = cachedTable; }
                else { cachedTable = current; }
                // Reached only while no table has ever been seen.
                if (current == null)
                {
                    selectionText.Text = LocalizationManager.T("No result set is available. Run a query first.");
                    columnText.Text = string.Empty;
                    Clear();
                    return;
                }
                // Matches found in another table name cells of that table, so the next find scans again.
                if (!ReferenceEquals(current, table)) matches.Clear();
                // A new table reference also makes the change check below fail, so the view
                // redraws.
                table = current;
                // The grid is looked up on every refresh, so a grid found in another query window
                // replaces the earlier one; the last one found stands in while none is found.
                var grid = FindGrid(SafeResultsControl());
                if (grid == null) grid = TryGetFocusGrid();
                if (grid == null) grid = cachedGrid;           // focus left the grid but it is still there
                if (grid != null)
                {
                    cachedGrid = grid;
                    // Failures here are ignored so the statistics still update.
                    try { ResultsGridMenu.Attach(grid); } catch (Exception) { }
                }

                // Defaults cover the whole table; Math.Max keeps the end indexes at 0 for an empty
                // table.
                int startRow = 0, endRow = Math.Max(0, current.Rows.Count - 1);
                int startColumn = 0, endColumn = Math.Max(0, current.Columns.Count - 1);
                // The grid's selected cells narrow the range; a row-header block can reach past the last column.
                bool selected = ReadSelection(grid, ref startRow, ref startColumn, ref endRow, ref endColumn);
                // Clamping also turns the ends into -1 for an empty table, which makes the loops
                // below run zero times.
                endRow = Math.Min(endRow, current.Rows.Count - 1);
                endColumn = Math.Min(endColumn, current.Columns.Count - 1);
                // Nothing changed since last tick: keep the current cell-column read and combo filter.
                if (ReferenceEquals(current, lastTable) && startRow == lastRowFrom && endRow == lastRowTo && startColumn == lastColumnFrom && endColumn == lastColumnTo)
                    return;
                lastTable = current;
                lastRowFrom = startRow; lastRowTo = endRow; lastColumnFrom = startColumn; lastColumnTo = endColumn;
                // Example: rows 2..4 and columns 1..3 give 3 × 3 = 9 cells; an empty table gives
                // 0.
                var cellCount = current.Rows.Count == 0 ? 0 : (endRow - startRow + 1) * (endColumn - startColumn + 1);
                selectionText.Text = LocalizationManager.Format(
                    "All rows: {0}, columns: {1}   ({2} cells)",
                    current.Rows.Count, current.Columns.Count, cellCount);
                // Schema header names in grid order, or an empty list when the grid or schema
                // cannot be read.
                var headers = ReadColumnNames(grid);
                UpdateColumns(headers);
                // Each index takes the grid header at that position when one exists, otherwise the
                // data column's display name.
                columnText.Text = LocalizationManager.Format(
                    "Column(s): {0}",
                    string.Join(", ", Enumerable.Range(startColumn, endColumn - startColumn + 1).Select(
                        i => i < headers.Count && !string.IsNullOrWhiteSpace(headers[i]) ? headers[i] : ColumnDisplayName(current.Columns[i]))));

                // Statistics are computed only for a selection or caret range; the whole table
                // without one falls through to the placeholders.
                if (selected)
                {
                    // Count and Distinct cover the non-NULL cells, Sum to Max the ones that read as numbers.
                    int count = 0, numeric = 0;
                    // The min and max seeds are never displayed, because Dec shows "-" while
                    // numeric is 0.
                    decimal sum = 0, min = decimal.MaxValue, max = decimal.MinValue;
                    var distinct = new HashSet<string>(StringComparer.Ordinal);
                    for (int r = startRow; r <= endRow; r++)
                        for (int c = startColumn; c <= endColumn; c++)
                        {
                            var value = current.Rows[r][c];
                            if (value == null || value == DBNull.Value) continue;
                            count++;
                            // Distinct compares current-culture text ordinally, so an int 1 and a
                            // string "1" count once, while "A" and "a" count twice.
                            distinct.Add(Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture));
                            // Each value is re-read as invariant text and parsed with
                            // NumberStyles.Float, which accepts a sign, a decimal point and an
                            // exponent but not group separators. So "1E3" adds 1000, "12.5" stored
                            // as text also counts, and "1,000" or values outside decimal's range
                            // are skipped. Booleans are excluded explicitly.
                            if (value is bool || !decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number)) continue;
                            numeric++;
                            // A sum past decimal's range throws OverflowException. The outer catch
                            // logs it and the old values stay, and because the last* bounds are
                            // already stored, it is not retried until the range changes.
                            sum += number;
                            min = Math.Min(min, number);
                            max = Math.Max(max, number);
                        }
                    values["Count"].Text = count.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture);
                    values["Sum"].Text = Dec(sum, numeric);
                    // Example: 2, 4 and "x" give Count 3, Distinct 3, numeric 2, Sum 6 and Average
                    // 3.
                    values["Average"].Text = Dec(numeric == 0 ? 0 : sum / numeric, numeric);
                    values["Min"].Text = Dec(min, numeric);
                    values["Max"].Text = Dec(max, numeric);
                    // "#,0" groups thousands using the current culture's separator.
                    values["Distinct"].Text = distinct.Count.ToString("#,0", System.Globalization.CultureInfo.CurrentCulture);
                    status.Text = string.Empty;
                    return;
                }

                // No computation: a result set may be hundreds of thousands of rows.
                values["Count"].Text = "-";
                values["Sum"].Text = "-";
                values["Average"].Text = "-";
                values["Min"].Text = "-";
                values["Max"].Text = "-";
                values["Distinct"].Text = "-";
                // Reached when ReadSelection found neither a selection nor a caret column.
                status.Text = LocalizationManager.T("Cell statistics are not computed for the whole result set.");
            }
            catch (Exception exception)
            {
                MSSQLToolPackage._logger?.Debug(exception, "The results statistics window could not read the result set.");
            }
        }

        /// <summary>
        /// Resets every statistic to "-" and clears the status; the summary text is set by the
        /// caller.
        /// </summary>
        private void Clear()
        {
            foreach (var value in values.Values) value.Text = "-";
            status.Text = string.Empty;
        }

        /// <summary>
        /// The result's real column names, from GridStorage's schema table. The data table can
        /// hold an empty or shared name when the query reuses one, so locating by data-table
        /// name alone sends the grid to the wrong column. Returns an empty list when it cannot be read.
        /// </summary>
        private static List<string> ReadColumnNames(object grid)
        {
            // Returns an empty list for a null grid, and also whenever the schema lookup fails.
            var names = new List<string>();
            if (grid == null) return names;
            try
            {
                // Tries the public GridStorage property first, then the private m_gridStorage
                // field; the schema table comes from its private m_schemaTable field.
                var storage = GridAccess.GetProperty(grid, "GridStorage") ?? GridAccess.GetNonPublicField(grid, "m_gridStorage");
                var schema = storage == null ? null : GridAccess.GetNonPublicField(storage, "m_schemaTable") as DataTable;
                if (schema != null)
                {
                    // Without a ColumnName column the list stays empty and callers fall back to
                    // the data table names.
                    int nameOrdinal = schema.Columns.Contains("ColumnName") ? schema.Columns["ColumnName"].Ordinal : -1;
                    if (nameOrdinal >= 0)
                        foreach (DataRow row in schema.Rows)
                            names.Add(row[nameOrdinal] == null || row[nameOrdinal] == DBNull.Value ? string.Empty : row[nameOrdinal].ToString());
                }
            }
            catch (Exception exception) { MSSQLToolPackage._logger?.Debug(exception, "Could not read the result schema."); }
            return names;
        }

        /// <summary>
        /// Reads the original column name from the column's "columnName" extended property.
        /// Falls back to ColumnName when the property is absent or blank.
        /// </summary>
        private static string ColumnDisplayName(DataColumn column)
        {
            // A null column gives an empty name; a failing lookup falls through to ColumnName.
            if (column == null) return string.Empty;
            try
            {
                var stored = column.ExtendedProperties["columnName"];
                if (stored != null)
                {
                    var text = Convert.ToString(stored, System.Globalization.CultureInfo.CurrentCulture);
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
            catch (Exception) { }
            return column.ColumnName ?? string.Empty;
        }

        /// <summary>
        /// Builds the combo's list from the grid headers first, then the data table's display
        /// names. Duplicates are dropped case-insensitively, so "Id" and "ID" appear once in the
        /// list.
        /// </summary>
        private void UpdateColumns(List<string> headers)
        {
            // Merge the grid's real header names with the data table's, skipping blanks, so the
            // search box offers something for empty/duplicated result columns as well.
            var names = new List<string>();
            foreach (var h in headers ?? new List<string>())
                if (!string.IsNullOrWhiteSpace(h) && !names.Contains(h, StringComparer.OrdinalIgnoreCase)) names.Add(h);
            if (table != null)
                foreach (DataColumn c in table.Columns)
                {
                    var display = ColumnDisplayName(c);
                    if (!string.IsNullOrWhiteSpace(display) && !names.Contains(display, StringComparer.OrdinalIgnoreCase)) names.Add(display);
                }
            // allColumns is refreshed even when the signature below is unchanged.
            allColumns = names;
            var signature = string.Join("|", names);
            // An identical signature leaves ItemsSource and the user's typed text untouched.
            if (string.Equals(signature, lastColumnSignature, StringComparison.Ordinal)) return;
            lastColumnSignature = signature;
            try
            {
                // The flag is set before the text is cleared so the TextChanged handler skips
                // filtering; the finally block always lowers it again.
                suppressColumnFilter = true;
                columnBox.IsDropDownOpen = false;
                columnBox.ItemsSource = names;
                columnBox.Text = string.Empty;
            }
            catch (Exception exception)
            {
                MSSQLToolPackage._logger?.Debug(exception, "Could not refresh the column list.");
            }
            finally { suppressColumnFilter = false; }
        }

        /// <summary>
        /// Narrows the dropdown to the columns containing the typed text, keeping the typed text.
        /// Shows all columns when nothing matches.
        /// </summary>
        private void FilterColumns()
        {
            // Does nothing before the first column list arrives.
            try
            {
                if (allColumns.Count == 0) return;
                var text = (columnBox.Text ?? string.Empty).Trim();
                // Case-insensitive substring match: "id" keeps "OrderId" and "Identity".
                var filtered = text.Length == 0
                    ? allColumns
                    : allColumns.Where(c => c.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (filtered.Count == 0) filtered = allColumns;
                // Text is saved before ItemsSource is swapped and written back afterwards, so the
                // user's typing stays as typed.
                var typed = columnBox.Text;
                columnBox.ItemsSource = filtered;
                columnBox.Text = typed;
                // Opening the dropdown shows the narrowed list while the user keeps typing.
                if (!columnBox.IsDropDownOpen) columnBox.IsDropDownOpen = true;
            }
            catch (Exception exception)
            {
                MSSQLToolPackage._logger?.Debug(exception, "Could not filter the column list.");
            }
        }

        private void ResetColumnSearch()
        {
            // Called after a successful Locate: it closes the dropdown, clears the box and
            // restores the full list, with filtering suppressed meanwhile.
            try { suppressColumnFilter = true; columnBox.IsDropDownOpen = false; columnBox.Text = string.Empty; columnBox.ItemsSource = allColumns; }
            catch (Exception) { }
            finally { suppressColumnFilter = false; }
        }

        /// <summary>
        /// Name to position by. Prefers an exact match, then prefix, then substring, so typing
        /// "Sample" finds Sample1 before a column that merely contains the text. Index-aware, so
        /// duplicate names are not collapsed away.
        /// </summary>
        private static int MatchColumn(List<string> names, string needle)
        {
            // Each pass returns the first, leftmost index, so among duplicate names the earliest
            // column wins. Example: names ["MySample", "Sample1"] and needle "Sample" find no
            // exact match, then the prefix pass returns index 1 before the substring pass could
            // pick index 0.
            for (int i = 0; i < names.Count; i++)
                if (string.Equals(names[i], needle, StringComparison.OrdinalIgnoreCase)) return i;
            for (int i = 0; i < names.Count; i++)
                if (names[i] != null && names[i].StartsWith(needle, StringComparison.OrdinalIgnoreCase)) return i;
            for (int i = 0; i < names.Count; i++)
                if (names[i] != null && names[i].IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return i;
            return -1;
        }

        private void LocateColumn()
        {
            // Reads WinForms controls and pumps messages, so it needs the UI thread.
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(LocateColumn));
            try
            {
                // The grid click that opened this combo may have let focus fall to the document
                // window, so fall back to the grid we saw earlier.
                var grid = cachedGrid ?? TryGetFocusGrid();
                // A cached grid without a table, or no grid at all, reports no result set.
                if (grid == null || table == null) { foundText.Text = LocalizationManager.T("No result set is available."); return; }
                var needle = (columnBox.Text ?? string.Empty).Trim();
                if (needle.Length == 0) { foundText.Text = LocalizationManager.T("Type part of a column name."); return; }
                var headers = ReadColumnNames(grid);
                // Prefer the grid's real schema header names; only fall back to the data table's.
                var names = headers.Count > 0 ? headers : table.Columns.Cast<DataColumn>().Select(ColumnDisplayName).ToList();
                int column = MatchColumn(names, needle);
                if (column < 0)
                {
                    foundText.Text = LocalizationManager.Format("No column matches '{0}'.", needle);
                    return;
                }
                // The arrow presses below go to whatever window has keyboard focus, so nothing is
                // sent unless the grid really took it.
                if (!TryFocusGrid(grid))
                {
                    foundText.Text = LocalizationManager.T("Click a cell in the results first, then locate again.");
                    return;
                }
                if (!TryGetCaret(grid, out _, out int fromColumn))
                {
                    foundText.Text = LocalizationManager.T("The result grid did not report its current cell.");
                    return;
                }
                // Movement is relative to the caret. Example: caret in column 2 and target 7 give
                // delta 5, so five Right presses.
                var delta = column - fromColumn;
                MoveCaret(grid, 0, delta);
                // The caret is read again so the message reports where it actually landed, not
                // where it was aimed.
                TryGetCaret(grid, out int newRow, out int newColumn);
                foundText.Text = LocalizationManager.Format(
                    "Moved {0} column(s): now at column {1} ({2}), row {3}.",
                    Math.Abs(delta), newColumn + 1, newColumn < names.Count ? names[newColumn] : "?", newRow + 1);
                // The search box is cleared only when the caret reached the target column.
                if (newColumn == column) ResetColumnSearch();
            }
            catch (Exception exception)
            {
                // Failures are logged at Info level and leave the previous feedback text in place.
                MSSQLToolPackage._logger?.Info("Locate column failed: " + exception.Message);
            }
        }

        private void FindValue()
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(FindValue));
            try
            {
                // Like Locate, this prefers the cached grid, because the click on Find has usually
                // moved focus away from the grid.
                var grid = cachedGrid ?? TryGetFocusGrid();
                if (grid == null || table == null) { foundText.Text = LocalizationManager.T("No result set is available."); return; }
                var needle = (valueBox.Text ?? string.Empty).Trim();
                if (needle.Length == 0) { foundText.Text = LocalizationManager.T("Type something to find."); return; }

                // Scan the whole result table (it is all loaded locally); a repeat search steps to the next cell.
                if (matches.Count == 0 || !string.Equals(lastNeedle, needle, StringComparison.Ordinal))
                {
                    lastNeedle = needle;
                    matches.Clear();
                    matchCursor = -1;
                    for (int r = 0; r < table.Rows.Count; r++)
                        for (int c = 0; c < table.Columns.Count; c++)
                        {
                            var text = Convert.ToString(table.Rows[r][c], System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                            if (text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                                matches.Add(new object[] { r, c, text });
                        }
                }
                if (matches.Count == 0) { foundText.Text = LocalizationManager.Format("Nothing matches '{0}'.", needle); return; }

                // Example: with 3 matches the cursor goes -1 → 0 → 1 → 2 → 0, so repeated clicks
                // cycle through the hits.
                matchCursor = (matchCursor + 1) % matches.Count;
                var hit = matches[matchCursor];
                int row = (int)hit[0], column = (int)hit[1];

                string value = Convert.ToString(hit[2], System.Globalization.CultureInfo.CurrentCulture);
                // Name -> column position is ambiguous for empty or duplicated names, so fall back
                // to the grid's own caret and step it with arrow keys the way Locate column does.
                var label = LocalizationManager.Format("{0}/{1} - row {2}, column {3} ({4}): {5}", matchCursor + 1, matches.Count, row + 1, column + 1, ColumnDisplayName(table.Columns[column]), value);
                if (TryFocusGrid(grid))
                {
                    if (TryGetCaret(grid, out int fromRow, out int fromColumn))
                    {
                        // One call covers both axes: columns first, then rows, measured from
                        // wherever the caret currently is.
                        MoveCaret(grid, row - fromRow, column - fromColumn);
                        TryGetCaret(grid, out int newRow, out int newColumn);
                        label += "  " + LocalizationManager.Format("caret at row {0}, column {1}.", newRow + 1, newColumn + 1);
                    }
                }
                else label += "  " + LocalizationManager.T("Click a cell in the results first, then find again.");
                foundText.Text = label;
            }
            catch (Exception exception)
            {
                MSSQLToolPackage._logger?.Info("Find value failed: " + exception.Message);
            }
        }

        // The click that hit Find moved focus to this panel, so the grid caret and the
        // editable column box can no longer be read or moved until focus is handed back.
        private bool TryFocusGrid(object grid)
        {
            // Works only for a WinForms grid. It brings the grid's form forward with
            // SetForegroundWindow, focuses the control, and pumps messages with a 60 ms wait so
            // the focus change is processed. Success means Win32 focus is on the grid handle or
            // inside one of its children.
            var control = grid as System.Windows.Forms.Control;
            if (control == null) return false;
            try
            {
                var form = control.FindForm();
                if (form != null) SetForegroundWindow(form.Handle);
                control.Focus();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(60);
                return GetFocus() == control.Handle || control.ContainsFocus;
            }
            catch (Exception exception)
            {
                MSSQLToolPackage._logger?.Info("Focus hand-off failed: " + exception.Message);
                return false;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetFocus();

        /// <summary>
        /// keybd_event synthesizes key input for the window with focus; flag 0 is key down and 2 is
        /// key up.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);

        private static void Press(System.Windows.Forms.Keys key)
        {
            // WinForms Keys values for the arrow keys equal the Win32 virtual-key codes, so the
            // byte cast passes the right code.
            keybd_event((byte)key, 0, 0, UIntPtr.Zero);
            System.Threading.Thread.Sleep(20);
            keybd_event((byte)key, 0, 2, UIntPtr.Zero);
            // DoEvents lets the grid handle this press before the next one is sent, so fast jumps
            // are not dropped.
            System.Windows.Forms.Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }

        /// <summary>
        /// Moves the grid caret by simulated arrow key presses, columns first, then rows.
        /// </summary>
        private void MoveCaret(object grid, int deltaRow, int deltaColumn)
        {
            // Example: deltaRow -2 and deltaColumn 3 send three Right presses, then two Up
            // presses. Each press blocks the UI thread for about 40 ms, so a 50-row jump takes
            // around two seconds.
            var horizontal = deltaColumn > 0 ? System.Windows.Forms.Keys.Right : System.Windows.Forms.Keys.Left;
            for (int i = 0; i < Math.Abs(deltaColumn); i++) Press(horizontal);
            var vertical = deltaRow > 0 ? System.Windows.Forms.Keys.Down : System.Windows.Forms.Keys.Up;
            for (int i = 0; i < Math.Abs(deltaRow); i++) Press(vertical);
        }

        /// <summary>
        /// The grid's current cell as (row, column), zero-based. Taken from GetCurrentCell, whose
        /// column counts the row header; otherwise from the first selected cell.
        /// </summary>
        private static bool TryGetCaret(object grid, out int row, out int column)
        {
            // Both outputs are -1 until a source reports a cell.
            row = column = -1;
            if (grid == null) return false;
            try
            {
                var method = grid.GetType().GetMethod("GetCurrentCell");
                if (method != null)
                {
                    // Reflection copies the method's out values back into this array. Column 0 is
                    // the row header, so 1 is subtracted: reported column 3 becomes data column 2,
                    // and a caret on the header clamps to 0.
                    var arguments = new object[] { 0L, 0 };
                    method.Invoke(grid, arguments);
                    row = (int)Convert.ToInt64(arguments[0]);
                    column = Convert.ToInt32(arguments[1]) - 1;
                    if (column < 0) column = 0;
                    return true;
                }
            }
            catch (Exception) { }
            try
            {
                // Fallback: the first selected block with valid X and Y supplies the caret, again
                // with the header column removed.
                var selected = GridAccess.GetProperty(grid, "SelectedCells") as System.Collections.IEnumerable;
                if (selected != null)
                    foreach (var item in selected)
                        if (item != null)
                        {
                            int x = ToInt(GridAccess.GetProperty(item, "X"), -1);
                            long rowIndex = ToLong(GridAccess.GetProperty(item, "Y"), -1);
                            if (x >= 0 && rowIndex >= 0) { column = Math.Max(0, x - 1); row = (int)rowIndex; return true; }
                        }
            }
            catch (Exception) { }
            return false;
        }

        private void FreezeColumns()
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(FreezeColumns));
            try
            {
                // The cached grid comes first, then the results control's grid, then the focused
                // one; with no grid the click does nothing.
                var grid = cachedGrid ?? FindGrid(SafeResultsControl()) ?? TryGetFocusGrid();
                if (grid == null) return;
                int count = 0;
                int.TryParse(freezeCount.Text, out count);
                // Examples: "35" becomes 20, "-3" becomes 0, and "abc" fails to parse and stays 0.
                count = Math.Max(0, Math.Min(20, count));
                // Columns before this index stay fixed while the rest scroll horizontally; 0 frees
                // them all.
                GridAccess.SetPropertyValue(grid, "FirstScrollableColumn", count);
                status.Text = count == 0 ? LocalizationManager.T("Columns unfrozen.") : LocalizationManager.Format("First {0} column(s) frozen.", count);
            }
            catch (Exception exception) { MSSQLToolPackage._logger?.Error(exception, "Could not freeze the result columns."); }
        }

        private static object TryGetFocusGrid()
        {
            // Only WinForms Controls are returned, because focusing the grid and reading its
            // handle need one.
            try { var grid = GridAccess.GetFocusGridControl(); return grid is System.Windows.Forms.Control ? grid : null; }
            catch (Exception) { return null; }
        }

        private static object SafeResultsControl()
        {
            // Any exception from the lookup becomes null so the callers' fallback chains continue.
            try { return GridAccess.GetSQLResultsControl(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The grid control held by the results control, or else the focused grid.
        /// </summary>
        private static object FindGrid(object resultsControl)
        {
            // The field names are tried in order and the first WinForms Control wins; with no
            // results control, only the focused grid is tried.
            try
            {
                if (resultsControl != null)
                    foreach (var field in new[] { "m_grid", "grid", "m_dataGrid" })
                    {
                        var grid = GridAccess.GetNonPublicField(resultsControl, field);
                        if (grid is System.Windows.Forms.Control)
                            return grid;
                    }
                var global = TryGetFocusGrid();
                return global is System.Windows.Forms.Control ? global : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Widens the ranges to the bounding box of all selected blocks. Example: a block with X=3,
        /// Y=10, Width=2, Height=5 gives columns 2..3 and rows 10..14; two separate blocks give the
        /// box around both.
        /// </summary>
        private static bool ReadSelection(object grid, ref int startRow, ref int startColumn, ref int endRow, ref int endColumn)
        {
            if (grid == null) return false;
            try
            {
                // SelectedCells is authoritative when SQL Server sends multi-cell/column selections.
                var selected = GridAccess.GetProperty(grid, "SelectedCells") as System.Collections.IEnumerable;
                if (selected != null)
                {
                    int minRow = int.MaxValue, minColumn = int.MaxValue;
                    int maxRow = -1, maxColumn = -1;
                    foreach (var item in selected)
                    {
                        if (item == null) continue;
                        int x = ToInt(GridAccess.GetProperty(item, "X"), -1);
                        long y = ToLong(GridAccess.GetProperty(item, "Y"), -1);
                        // Missing sizes default to 1, and Math.Max below also treats 0 as one
                        // cell.
                        int width = ToInt(GridAccess.GetProperty(item, "Width"), 1);
                        long height = ToLong(GridAccess.GetProperty(item, "Height"), 1);
                        if (x < 0 || y < 0) continue;
                        int col = Math.Max(0, x - 1); // X is 1-based (0 = row header)
                        minColumn = Math.Min(minColumn, col);
                        maxColumn = Math.Max(maxColumn, col + Math.Max(1, width) - 1);
                        minRow = Math.Min(minRow, (int)y);
                        maxRow = Math.Max(maxRow, (int)y + (int)Math.Max(1, height) - 1);
                    }
                    if (maxRow >= 0 && maxColumn >= 0)
                    {
                        startRow = minRow; endRow = maxRow;
                        startColumn = minColumn; endColumn = maxColumn;
                        return true;
                    }
                }
            }
            catch (Exception exception) { MSSQLToolPackage._logger?.Debug(exception, "SelectedCells could not be read."); }
            // No selected cells: the caret (current cell) column is the only column worth locating.
            int currentColumn = CurrentColumn(grid);
            // With only a caret column, the range becomes that column at row 0, so the statistics
            // cover a single cell.
            if (currentColumn >= 0) { startColumn = endColumn = currentColumn; startRow = endRow = 0; return true; }
            return false;
        }

        /// <summary>
        /// Returns a zero-based data column, or -1 when neither source reports one.
        /// </summary>
        private static int CurrentColumn(object grid)
        {
            if (grid == null) return -1;
            try
            {
                // Prefer a selected cell's column, then fall back to GetCurrentCell.
                var selected = GridAccess.GetProperty(grid, "SelectedCells") as System.Collections.IEnumerable;
                if (selected != null)
                    foreach (var item in selected)
                    {
                        if (item == null) continue;
                        int x = ToInt(GridAccess.GetProperty(item, "X"), -1);
                        if (x >= 0) return Math.Max(0, x - 1);
                    }
            }
            catch (Exception) { }
            try
            {
                var method = grid.GetType().GetMethod("GetCurrentCell");
                if (method != null)
                {
                    var arguments = new object[] { 0L, 0 };
                    method.Invoke(grid, arguments);
                    // The row header is taken off as in TryGetCaret; a caret on it gives column 0.
                    int column = ToInt(arguments[1], -1);
                    // Mapping: -1 stays -1, 0 (the row header) stays 0, and 3 becomes 2.
                    return column < 1 ? column : column - 1;
                }
            }
            catch (Exception) { }
            return -1;
        }

        private static int ToInt(object value, int fallback)
        {
            // Parses the value's text, so anything that prints as digits works; text such as "2.0"
            // fails and gives the fallback.
            return value == null || !int.TryParse(value.ToString(), out var result) ? fallback : result;
        }

        private static long ToLong(object value, long fallback)
        {
            return value == null || !long.TryParse(value.ToString(), out var result) ? fallback : result;
        }

        /// <summary>
        /// Shows up to four decimals, rounded, with culture grouping: 1234.56789 becomes
        /// "1,234.5679" under an English culture. A zero count shows "-" whatever the value.
        /// </summary>
        private static string Dec(decimal value, int count) { return count == 0 ? "-" : value.ToString("#,0.####", System.Globalization.CultureInfo.CurrentCulture); }

        /// <summary>
        /// Disposal stops the polling timer.
        /// </summary>
        public void Dispose() => StopTimer();
    }
}
