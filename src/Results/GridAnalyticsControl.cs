/*
 * Shows the result sets already held by the query editor in a read-only grid, with a searchable
 * field list, per-column statistics, a summary of the selected cells and CSV, JSON and INSERT
 * exports, all worked out from the in-memory DataTables. Refresh pulls the tables and
 * LoadSelectedResult resets per-table state. ApplyView then scans rows for the search text and
 * rebuilds the DataView and grid columns, and AnalyzeAsync fills the statistics first with a
 * names-only scaffold and then with a result computed in the background and sent back through the
 * dispatcher. Search results live in matchedCells and matchHits, which a per-cell converter reads
 * to paint matches and which Previous/Next walks. Hidden ordinals, sort keys and the frozen count
 * are shared fields that every view rebuild reads, and several suppress and busy flags stop a
 * change made in code from re-running the handler that caused it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MSSQLTool.Results
{
    /// <summary>
    /// A data explorer pane that lives under the Results and Messages tabs.
    /// It does not re-run the query; it works on the rows the editor already
    /// holds, so a filter or a sort costs nothing on the server.
    /// </summary>
    public sealed class GridAnalyticsControl : UserControl, IDisposable
    {
        // Hard cap keeps the search instant even on a very large result.
        private const int ScanCap = 50000;
        /// <summary>
        /// Upper bound on the cells a header click selects in SelectWholeColumn; with 35,000 rows
        /// in view only the first 20,000 cells are selected and the status line says so.
        /// </summary>
        private const int ColumnSelectionCap = 20000;
        // Every matching cell is kept (highlighted in the grid) but previous/next
        // jumping walks at most this many of them.
        private const int MatchHitCap = 20000;
        /// <summary>
        /// Set while code rebuilds or bulk-sets the column checkboxes, so their Checked/Unchecked
        /// handlers leave filterColumnsSelected alone during that work.
        /// </summary>
        private bool suppressFilterColumnChange = false;
        /// <summary>
        /// The column checkbox list is built lazily when the popup opens; this flag records that
        /// the result set changed since the list was last built.
        /// </summary>
        private bool filterColumnListDirty = false;
        private Button previousMatchButton;
        private Button nextMatchButton;
        /// <summary>
        /// True when ApplyView stopped adding to matchHits at MatchHitCap, so the view note can say
        /// that Previous/Next does not reach every highlighted cell.
        /// </summary>
        private bool matchHitsCapped = false;
        /// <summary>
        /// Created in the constructor because it needs this instance; it is the converter on every
        /// cell's Background binding and forwards to MatchCellBackground.
        /// </summary>
        private readonly CellMatchConverter cellMatch;
        /// <summary>
        /// Lower bound for the field list column while it is expanded, and also the default width
        /// of a data column that has no usable recorded width.
        /// </summary>
        private const double MinimumFieldWidth = 150;
        private const double DefaultFieldWidth = 240;
        /// <summary>
        /// Width of column 0 when the field list is collapsed to its thin strip.
        /// </summary>
        private const double CollapsedFieldWidth = 26;
        /// <summary>
        /// Row count sampled by AutoFitColumns; ReadableCellText also uses it as the character
        /// limit for one measured value.
        /// </summary>
        private const int AutoFitSampleRows = 200;
        /// <summary>
        /// Bounds in device-independent pixels that AutoFitColumns clamps every fitted width into.
        /// </summary>
        private const double MinimumAutoFitWidth = 64;
        private const double MaximumAutoFitWidth = 320;
        private static readonly Brush FieldHoverBrush = new SolidColorBrush(Color.FromRgb(238, 243, 250));
        private static readonly Brush FieldActiveBrush = new SolidColorBrush(Color.FromRgb(214, 231, 250));
        private static readonly Brush ColumnHighlightBrush = new SolidColorBrush(Color.FromRgb(226, 238, 252));
        /// <summary>
        /// Untranslated operator names. filterOperators lists their localized text in the same
        /// order, so ApplyView maps the selected index back to one of these keys, and Matches
        /// switches on them; reordering this array changes which operator each combo entry runs.
        /// </summary>
        private static readonly string[] OperatorKeys =
        {
            "Contains",
            "Equals",
            "Not equals",
            "Starts with",
            "Ends with",
            "Greater than",
            "Less than"
        };

        /// <summary>
        /// Describes one column of the statistics grid: header text, the GridColumnInsight property
        /// it binds to, its width and whether its text is right-aligned.
        /// </summary>
        internal sealed class StatsColumnDefinition
        {
            public StatsColumnDefinition(
                string header,
                string path,
                double width,
                bool rightAlign)
            {
                Header = header;
                Path = path;
                Width = width;
                RightAlign = rightAlign;
            }

            public string Header { get; }
            public string Path { get; }
            public double Width { get; }
            public bool RightAlign { get; }
        }

        /// <summary>
        /// Column layout of the statistics grid, in display order. The paths come from nameof, so
        /// renaming a GridColumnInsight property keeps the binding right, and the numeric columns
        /// are right-aligned.
        /// </summary>
        internal static readonly StatsColumnDefinition[] StatsColumns =
        {
            new StatsColumnDefinition("Column", nameof(GridColumnInsight.Name), 170, false),
            new StatsColumnDefinition("Type", nameof(GridColumnInsight.DataType), 72, true),
            new StatsColumnDefinition("Non-null", nameof(GridColumnInsight.NonNull), 62, true),
            new StatsColumnDefinition("Nulls", nameof(GridColumnInsight.NullCount), 56, true),
            new StatsColumnDefinition("Null %", nameof(GridColumnInsight.NullPercentText), 58, true),
            new StatsColumnDefinition("Distinct", nameof(GridColumnInsight.Distinct), 62, true),
            new StatsColumnDefinition("Max length", nameof(GridColumnInsight.MaxLength), 76, true),
            new StatsColumnDefinition("Min", nameof(GridColumnInsight.Minimum), 120, true),
            new StatsColumnDefinition("Max", nameof(GridColumnInsight.Maximum), 120, true),
            new StatsColumnDefinition("Average", nameof(GridColumnInsight.Average), 86, true),
            new StatsColumnDefinition("Sum", nameof(GridColumnInsight.Sum), 96, true),
            new StatsColumnDefinition("Most common", nameof(GridColumnInsight.MostCommonText), 190, false)
        };

        /// <summary>
        /// Cached by ButtonStyle so every button built here shares one Style instance.
        /// </summary>
        private Style buttonStyle;

        /// <summary>
        /// Headline with row, column, empty-cell and duplicate-row counts, written by
        /// ApplyStatistics or by Refresh when there is no data.
        /// </summary>
        private readonly TextBlock summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
            FontWeight = FontWeights.SemiBold
        };

        /// <summary>
        /// Status line; UpdateStatus writes the combined view and statistics notes here, and many
        /// actions overwrite it directly with their own message.
        /// </summary>
        private readonly TextBlock status = new TextBlock
        {
            Opacity = 0.75,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };

        /// <summary>
        /// Picker for the result set; Refresh shows it only when there are two or more tables.
        /// </summary>
        private readonly ComboBox resultSets = new ComboBox
        {
            Width = 190,
            Height = 26,
            Margin = new Thickness(0, 0, 8, 0),
            Visibility = Visibility.Collapsed,
            ToolTip = LocalizationManager.T("Result set")
        };

        private readonly ComboBox filterOperators = new ComboBox
        {
            Width = 110,
            Height = 26,
            Margin = new Thickness(0, 0, 4, 0)
        };

        /// <summary>
        /// Its caption is set by UpdateFilterColumnCaption and its checked state opens and closes
        /// filterColumnPopup.
        /// </summary>
        private readonly ToggleButton filterColumnToggle = new ToggleButton
        {
            Height = 26,
            MinWidth = 136,
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(0, 0, 4, 0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = LocalizationManager.T("Choose the columns to search")
        };

        private readonly Popup filterColumnPopup = new Popup
        {
            StaysOpen = true,
            AllowsTransparency = true,
            Placement = PlacementMode.Bottom
        };

        private readonly StackPanel filterColumnList = new StackPanel();
        /// <summary>
        /// Ordinals of the source columns the value search looks in; ResetFilterColumns fills it
        /// with every ordinal whenever a result set is loaded.
        /// </summary>
        private readonly HashSet<int> filterColumnsSelected = new HashSet<int>();
        /// <summary>
        /// Checkbox for each ordinal in the popup, so SetAllFilterColumns can tick or untick them
        /// without searching the panel.
        /// </summary>
        private readonly Dictionary<int, CheckBox> filterColumnChecks = new Dictionary<int, CheckBox>();
        private readonly TextBlock matchCounter = new TextBlock
        {
            FontSize = 11.5,
            Margin = new Thickness(6, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.8
        };
        /// <summary>
        /// Matching cells in source-row scan order, at most MatchHitCap entries; Previous/Next
        /// steps through this list.
        /// </summary>
        private readonly List<MatchHit> matchHits = new List<MatchHit>();
        /// <summary>
        /// Matching cell ordinals per row, keyed by the DataRow itself rather than a row index, so
        /// the highlight follows the row when the view is sorted.
        /// </summary>
        private readonly Dictionary<DataRow, HashSet<int>> matchedCells = new Dictionary<DataRow, HashSet<int>>();
        /// <summary>
        /// Position in matchHits of the match last shown; -1 means none has been shown since the
        /// last search.
        /// </summary>
        private int matchIndex = -1;

        private readonly TextBox filterValue = new TextBox
        {
            Width = 160,
            Height = 26,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = LocalizationManager.T("Search the ticked columns (Ctrl+F)")
        };

        /// <summary>
        /// Item index equals the frozen column count: item 0 is no frozen columns and items 1 to 10
        /// are the first N columns.
        /// </summary>
        private readonly ComboBox freezeCount = new ComboBox
        {
            Width = 150,
            Height = 26,
            Margin = new Thickness(0, 0, 14, 0),
            ToolTip = LocalizationManager.T("Pin the first N visible columns so they stay on screen while scrolling right.")
        };

        private readonly TextBox columnSearch = new TextBox
        {
            Width = 170,
            Height = 26,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = LocalizationManager.T("Find a column by name or type; press Enter to jump to the next matching column.")
        };

        /// <summary>
        /// Columns are created by BuildDataColumns as template columns, so auto-generation is off.
        /// Sorting stays enabled, but OnSorting cancels header sorts and SetSort applies them
        /// through the DataView instead.
        /// </summary>
        private readonly DataGrid dataGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = true,
            SelectionUnit = DataGridSelectionUnit.Cell,
            SelectionMode = DataGridSelectionMode.Extended,
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true,
            HeadersVisibility = DataGridHeadersVisibility.All,
            RowHeaderWidth = 52,
            RowHeight = 26,
            ColumnHeaderHeight = 32,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Margin = new Thickness(0, 0, 0, 6)
        };

        /// <summary>
        /// Lists one GridColumnInsight per column through statsView, whose filter is driven by
        /// statsFilter.
        /// </summary>
        private readonly DataGrid statsGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = true,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            SelectionMode = DataGridSelectionMode.Single,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true,
            RowHeight = 26,
            ColumnHeaderHeight = 32,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };

        private readonly TextBox statsFilter = new TextBox
        {
            Width = 170,
            Height = 24,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = LocalizationManager.T("Filter columns by name or type")
        };

        private readonly TextBox fieldFilter = new TextBox
        {
            Height = 26,
            Margin = new Thickness(0, 0, 0, 6),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = LocalizationManager.T("Filter fields by name or type")
        };

        /// <summary>
        /// Host for the field rows that LoadFieldBatch adds in batches.
        /// </summary>
        private readonly StackPanel fieldList = new StackPanel();
        /// <summary>
        /// Row border for each ordinal currently in the field list, so a grid column can be mapped
        /// back to its row to highlight it.
        /// </summary>
        private readonly Dictionary<int, Border> fieldRows = new Dictionary<int, Border>();
        /// <summary>
        /// One converter instance shared by every cell binding, so flipping its ShowNull flag
        /// changes how NULL is shown in all columns.
        /// </summary>
        private readonly CellTextConverter cellText = new CellTextConverter();
        private readonly CheckBox showNull = new CheckBox
        {
            Content = LocalizationManager.T("Show NULL"),
            IsChecked = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 8, 4),
            ToolTip = LocalizationManager.T("Show NULL instead of an empty cell")
        };
        private ColumnDefinition fieldColumn;
        private GridSplitter fieldSplitter;
        private FrameworkElement fieldPanel;
        private FrameworkElement collapsedFieldStrip;
        /// <summary>
        /// Width restored when the field list is expanded again; RememberFieldWidth updates it
        /// after a splitter drag and before collapsing.
        /// </summary>
        private double expandedFieldWidth = DefaultFieldWidth;
        private bool fieldPanelCollapsed;
        private Border activeFieldRow;
        /// <summary>
        /// Created on first use from the grid's own cell style, so a highlighted column keeps the
        /// selection colours and padding.
        /// </summary>
        private Style columnHighlightStyle;
        /// <summary>
        /// Key from ColumnSignature for the column set currently built; BuildDataColumns skips the
        /// rebuild while it is unchanged.
        /// </summary>
        private string columnsSignature;
        /// <summary>
        /// Pending rows for the field list, the next index to add and a generation number; a batch
        /// whose generation is older than fieldGeneration stops.
        /// </summary>
        private List<GridColumnInsight> fieldQueue;
        private int fieldIndex;
        private int fieldGeneration;

        private readonly TextBlock statsText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(10, 4, 10, 4),
            Padding = new Thickness(10, 4, 10, 4),
            MaxHeight = 90
        };

        private readonly TextBlock selectionSummary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 6),
            Padding = new Thickness(10, 6, 10, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(16, 0, 0, 0))
        };

        /// <summary>
        /// Debounce for typing in the value box: each keystroke restarts the 250 ms interval, and
        /// the tick runs ApplyView once.
        /// </summary>
        private readonly DispatcherTimer applyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        /// <summary>
        /// Re-entry guard for Refresh.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Set while code changes the statistics grid's items or selection, so
        /// OnStatsSelectionChanged and OnCurrentCellChanged do not answer their own change.
        /// </summary>
        private bool updatingStats;
        /// <summary>
        /// Set while SelectWholeColumn adds cells one by one, so the SelectedCellsChanged handler
        /// does not recompute statistics for each of thousands of additions.
        /// </summary>
        private bool bulkSelecting;
        /// <summary>
        /// Time of the last Refresh that got past the 400 ms throttle.
        /// </summary>
        private DateTime lastRefreshUtc;
        /// <summary>
        /// Two halves of the status line: viewNote describes the search and columns, statsNote the
        /// statistics coverage. UpdateStatus joins them.
        /// </summary>
        private string viewNote = string.Empty;
        private string statsNote = string.Empty;
        /// <summary>
        /// Cancels the background statistics for the previous table; CancelAnalysis swaps it out.
        /// </summary>
        private CancellationTokenSource analysisCts;
        /// <summary>
        /// Statistics per table, kept to at most three entries by RememberStatistics;
        /// statsCacheOrder lists the tables oldest first.
        /// </summary>
        private readonly Dictionary<DataTable, GridAnalyticsResult> statsCache =
            new Dictionary<DataTable, GridAnalyticsResult>();
        private readonly List<DataTable> statsCacheOrder = new List<DataTable>();
        /// <summary>
        /// Filtered view over the current statistics list; ApplyStatsFilter refreshes it when the
        /// filter text changes.
        /// </summary>
        private ICollectionView statsView;

        /// <summary>
        /// Tables offered in the result set picker; the picker item index is the index into this
        /// list.
        /// </summary>
        private List<DataTable> tables = new List<DataTable>();
        /// <summary>
        /// source is the selected result set. displayed is what the grid binds to, and ApplyView
        /// sets it to source, so exports and lookups read the same table.
        /// </summary>
        private DataTable source;
        private DataTable displayed;
        private GridAnalyticsResult analytics;
        /// <summary>
        /// Column insights backing the field list, replaced by the full statistics once the
        /// background analysis finishes.
        /// </summary>
        private List<GridColumnInsight> allFields;
        /// <summary>
        /// Sort keys in priority order, turned into a DataView sort string by BuildSortExpression.
        /// </summary>
        private readonly List<SortKey> sorts = new List<SortKey>();
        /// <summary>
        /// Ordinals of source columns not shown in the grid; BuildDataColumns skips them and
        /// ColumnSignature includes them.
        /// </summary>
        private readonly List<int> hiddenOrdinals = new List<int>();
        /// <summary>
        /// Requested frozen column count, clamped to the built column count each time columns are
        /// built.
        /// </summary>
        private int frozenColumns;
        private bool suppressFreezeChange;
        /// <summary>
        /// Ordinal of the column last found by FindNextColumn and the text that found it, so
        /// repeated Enter continues after it.
        /// </summary>
        private int lastFoundOrdinal = -1;
        private string lastColumnNeedle = string.Empty;
        /// <summary>
        /// Set while Refresh repopulates the picker, so its SelectionChanged does not load a result
        /// set before Refresh does.
        /// </summary>
        private bool suppressResultSetChange;

        /// <summary>
        /// Builds the whole layout in code: a three-column body with the field list or its
        /// collapsed strip, a splitter and the main area, whose rows hold the summary, the search
        /// bar, the action bar, the data grid, the selection details and the status line. It then
        /// creates the selectors and wires the events, and the first load happens on Loaded.
        /// </summary>
        public GridAnalyticsControl()
        {
            // Theme resources are looked up by key with system colours as fallback, and the
            // foreground is checked for contrast against whichever background was found.
            Brush background = ThemeBrush("ToolThemeBackgroundBrush", SystemColors.WindowBrush);
            Background = background;
            Foreground = EnsureReadable(
                ThemeBrush("ToolThemeForegroundBrush", SystemColors.ControlTextBrush),
                background);

            // Must exist before BuildDataColumns runs, because every cell's Background binding
            // takes this converter.
            cellMatch = new CellMatchConverter(this);
            ApplyGridLook(dataGrid);
            ApplyGridLook(statsGrid);

            var body = new Grid
            {
                Margin = new Thickness(10)
            };
            // Column 0 holds the field panel and the collapsed strip; ApplyFieldPanelState swaps
            // its width and MinWidth between the two states.
            fieldColumn = new ColumnDefinition
            {
                Width = new GridLength(expandedFieldWidth),
                MinWidth = MinimumFieldWidth
            };
            body.ColumnDefinitions.Add(fieldColumn);
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The grid is in row 4, the only star row, with a MinHeight of 130 so the toolbars
            // above and the details below cannot squeeze it away.
            var main = new Grid
            {
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(main, 2);
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 130 });
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid.SetRow(summary, 0);
            main.Children.Add(summary);

            var filterBar = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 4)
            };
            filterBar.Children.Add(resultSets);
            filterBar.Children.Add(new TextBlock
            {
                Text = LocalizationManager.T("Find value:"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });
            filterBar.Children.Add(filterColumnToggle);
            filterBar.Children.Add(filterOperators);
            filterBar.Children.Add(filterValue);
            // Apply runs the search at once; the value box otherwise waits for the debounce timer.
            filterBar.Children.Add(CreateButton("Apply", ApplyView));
            filterBar.Children.Add(CreateButton("Clear", ClearFilters));
            previousMatchButton = CreateButton("Previous match", GoToPreviousMatch);
            nextMatchButton = CreateButton("Next match", GoToNextMatch);
            // Both navigation buttons stay disabled until a search yields at least one highlighted
            // cell; ResetMatchNavigation turns them on.
            previousMatchButton.IsEnabled = false;
            nextMatchButton.IsEnabled = false;
            filterBar.Children.Add(previousMatchButton);
            filterBar.Children.Add(nextMatchButton);
            filterBar.Children.Add(matchCounter);
            // Adding the popup to the bar gives it a parent in this control's tree; it renders in
            // its own window below the toggle and takes no space in the bar.
            filterBar.Children.Add(filterColumnPopup);
            Grid.SetRow(filterBar, 1);
            main.Children.Add(filterBar);

            var actionBar = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 6)
            };
            actionBar.Children.Add(CreateButton("Refresh", Refresh));
            actionBar.Children.Add(CreateButton("Export CSV...", ExportCsv));
            actionBar.Children.Add(CreateButton("Export JSON...", ExportJson));
            actionBar.Children.Add(CreateButton("Export INSERT...", ExportInsert));
            actionBar.Children.Add(CreateButton("Copy statistics", CopyStatistics));
            actionBar.Children.Add(CreateButton("Auto-fit columns", AutoFitColumns));
            actionBar.Children.Add(new TextBlock
            {
                Text = T("Find column:"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 6, 0)
            });
            actionBar.Children.Add(columnSearch);
            actionBar.Children.Add(new TextBlock
            {
                Text = T("Freeze columns:"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 6, 0)
            });
            actionBar.Children.Add(freezeCount);
            actionBar.Children.Add(showNull);
            Grid.SetRow(actionBar, 2);
            main.Children.Add(actionBar);

            Grid.SetRow(dataGrid, 4);
            main.Children.Add(dataGrid);

            // Below the grid: a summary of the selected cells and the detail of
            // the column they belong to.
            var resultBottom = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(14, 0, 0, 0)),
                Margin = new Thickness(0, 4, 0, 0)
            };
            // Row 0 is the selection summary and row 2 the scrollable column detail, capped by
            // statsText's MaxHeight of 90.
            resultBottom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            resultBottom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            resultBottom.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            resultBottom.Children.Add(selectionSummary);

            var detailScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = statsText
            };
            Grid.SetRow(detailScroll, 2);
            resultBottom.Children.Add(detailScroll);

            Grid.SetRow(resultBottom, 5);
            main.Children.Add(resultBottom);

            Grid.SetRow(status, 6);
            main.Children.Add(status);

            // The field panel and the collapsed strip share column 0; ApplyFieldPanelState makes
            // exactly one of them visible.
            fieldPanel = CreateFieldPanel();
            Grid.SetColumn(fieldPanel, 0);
            body.Children.Add(fieldPanel);

            fieldSplitter = CreateFieldSplitter();
            Grid.SetColumn(fieldSplitter, 1);
            body.Children.Add(fieldSplitter);

            collapsedFieldStrip = CreateCollapsedFieldStrip();
            Grid.SetColumn(collapsedFieldStrip, 0);
            body.Children.Add(collapsedFieldStrip);
            // Added last, after the column 0 elements; it sits alone in column 2.
            body.Children.Add(main);

            // Sets the initial expanded state now that the panel, strip and splitter exist.
            ApplyFieldPanelState();

            Content = body;

            // Fills the statistics columns, operator list, freeze choices and column popup; the
            // per-table parts wait for the first Refresh.
            BuildStatsColumns();
            BuildFilterControls();
            BuildFreezeSelector();
            BuildFilterColumnPopup();

            // Typing is debounced through applyTimer; Enter in the same box runs ApplyView at
            // once.
            filterValue.TextChanged += (_, __) => ScheduleApplyView();
            columnSearch.KeyDown += OnColumnSearchKeyDown;
            // Re-searching from a different start is implied as soon as the text
            // no longer matches the column we last jumped to.
            columnSearch.TextChanged += (_, __) => { lastFoundOrdinal = -1; lastColumnNeedle = string.Empty; };
            // The combo index is the frozen count. SyncFreezeSelector sets suppressFreezeChange
            // while it moves the combo, so only a user choice reaches SetFrozenColumns and
            // announces it.
            freezeCount.SelectionChanged += (_, __) => { if (!suppressFreezeChange) { SetFrozenColumns(freezeCount.SelectedIndex, announce: true); } };
            // A new operator applies at once, because it changes the result without further
            // typing.
            filterOperators.SelectionChanged += (_, __) => ApplyView();
            // The tick stops the timer first, so each burst of typing runs ApplyView a single
            // time.
            applyTimer.Tick += (_, __) =>
            {
                applyTimer.Stop();
                ApplyView();
            };
            // Fires for user choices; OnResultSetChanged ignores it while Refresh repopulates the
            // items.
            resultSets.SelectionChanged += (_, __) => OnResultSetChanged();

            // Cancels the grid's own header sorting; see OnSorting.
            dataGrid.Sorting += OnSorting;
            // A user selection change clears any column highlight, updates the selection summary
            // and syncs the field row. SelectWholeColumn sets bulkSelecting and calls the same
            // work once at the end instead.
            dataGrid.SelectedCellsChanged += (_, __) =>
            {
                if (bulkSelecting)
                {
                    return;
                }

                ClearColumnHighlight();
                UpdateSelectionStatistics();
                SyncFieldRowFromGrid();
            };
            // Header clicks select the whole column; Preview lets this see the click before the
            // header handles it.
            dataGrid.PreviewMouseLeftButtonUp += OnGridPreviewMouseLeftButtonUp;
            showNull.Checked += (_, __) => OnShowNullChanged();
            showNull.Unchecked += (_, __) => OnShowNullChanged();

            dataGrid.MouseDoubleClick += OnCellDoubleClick;

            // Row number in the row header.
            dataGrid.LoadingRow += (_, e) => e.Row.Header = (e.Row.GetIndex() + 1).ToString(CultureInfo.CurrentCulture);
            // Virtualization keeps wide or long results cheap, since only cells on screen are
            // realized and bound.
            dataGrid.EnableColumnVirtualization = true;
            dataGrid.EnableRowVirtualization = true;
            // Double-clicking a statistics row lists its top values, and selecting one focuses
            // that column in the data grid.
            statsGrid.MouseDoubleClick += OnStatsDoubleClick;
            statsGrid.SelectionChanged += OnStatsSelectionChanged;
            dataGrid.CurrentCellChanged += OnCurrentCellChanged;
            statsFilter.TextChanged += (_, __) => ApplyStatsFilter();
            statsFilter.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    statsFilter.Text = string.Empty;
                    e.Handled = true;
                }
            };

            // PreviewKeyDown tunnels from this control down, so Ctrl+F, F3 and Escape are seen
            // before the focused child handles them.
            PreviewKeyDown += OnPreviewKeyDown;

            // Loaded and becoming visible can fire together; Refresh's 400 ms throttle turns the
            // pair into one pass.
            Loaded += (_, __) => Refresh();
            IsVisibleChanged += (_, __) => { if (IsVisible) Refresh(); };
        }

        /// <summary>
        /// Short form of LocalizationManager.T for the many captions built here.
        /// </summary>
        private static string T(string text)
        {
            return LocalizationManager.T(text);
        }

        /// <summary>
        /// Looks the key up from this element up through its resource parents, then in the
        /// application resources, and uses the fallback when neither holds a Brush.
        /// </summary>
        private Brush ThemeBrush(string key, Brush fallback)
        {
            return (TryFindResource(key) as Brush)
                ?? (Application.Current?.TryFindResource(key) as Brush)
                ?? fallback;
        }

        /// <summary>
        /// Keeps the theme foreground when its contrast ratio against the background is at least
        /// 4.5:1, using the WCAG formula (lighter + 0.05) / (darker + 0.05) over relative
        /// luminance. Otherwise it picks black on a light background and white on a dark one.
        /// Non-solid brushes are measured as the system text and window colours. Example: a white
        /// foreground on a white background gives 1.05 / 1.05 = 1, below 4.5, and a background
        /// luminance of 1 above 0.5 yields black.
        /// </summary>
        private static Brush EnsureReadable(Brush foreground, Brush background)
        {
            Color fg = (foreground as SolidColorBrush)?.Color ?? SystemColors.ControlTextColor;
            Color bg = (background as SolidColorBrush)?.Color ?? SystemColors.WindowColor;
            double foregroundLuminance = VsThemeBrushResolver.GetRelativeLuminance(fg);
            double backgroundLuminance = VsThemeBrushResolver.GetRelativeLuminance(bg);
            double contrast = (Math.Max(foregroundLuminance, backgroundLuminance) + 0.05) / (Math.Min(foregroundLuminance, backgroundLuminance) + 0.05);
            if (contrast >= 4.5)
            {
                return foreground;
            }

            return VsThemeBrushResolver.GetRelativeLuminance(bg) > 0.5 ? Brushes.Black : Brushes.White;
        }

        /// <summary>
        /// Built once and cached; the hover and pressed triggers only swap the background, and the
        /// foreground is checked against the normal button background.
        /// </summary>
        private Style ButtonStyle()
        {
            if (buttonStyle != null)
            {
                return buttonStyle;
            }

            Brush buttonBackground = ThemeBrush("ToolThemeButtonBackgroundBrush", new SolidColorBrush(Color.FromRgb(242, 245, 249)));
            Brush buttonForeground = EnsureReadable(ThemeBrush("ToolThemeForegroundBrush", SystemColors.ControlTextBrush), buttonBackground);
            Brush buttonHover = ThemeBrush("ToolThemeButtonHoverBrush", new SolidColorBrush(Color.FromRgb(226, 235, 247)));
            Brush buttonPressed = ThemeBrush("ToolThemeButtonPressedBrush", new SolidColorBrush(Color.FromRgb(210, 224, 241)));
            Brush buttonBorder = ThemeBrush("ToolThemeBorderBrush", new SolidColorBrush(Color.FromRgb(191, 199, 209)));

            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.ForegroundProperty, buttonForeground));
            style.Setters.Add(new Setter(Control.BackgroundProperty, buttonBackground));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, buttonBorder));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, buttonHover));
            style.Triggers.Add(hover);

            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Control.BackgroundProperty, buttonPressed));
            style.Triggers.Add(pressed);

            buttonStyle = style;
            return buttonStyle;
        }

        /// <summary>
        /// Standard toolbar button with a localized caption and the shared style; the click runs
        /// the action.
        /// </summary>
        private Button CreateButton(string text, Action action)
        {
            var button = new Button
            {
                Content = T(text),
                Height = 26,
                MinWidth = 64,
                FontSize = 12.5,
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(0, 0, 6, 4),
                Style = ButtonStyle(),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // A failing action is logged and reported in the status line.
            button.Click += (_, __) =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    MSSQLToolPackage._logger?.Error(ex, "Results analytics action failed.");
                    status.Text = LocalizationManager.Format("The action failed: {0}", ex.Message);
                }
            };

            return button;
        }

        /// <summary>
        /// Compact variant used in the column popup and the field panel header; it has the same
        /// error handling as CreateButton.
        /// </summary>
        private Button CreateSmallButton(string text, Action action)
        {
            var button = new Button
            {
                Content = T(text),
                Height = 22,
                MinWidth = 0,
                FontSize = 11.5,
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(0, 0, 6, 0),
                Style = ButtonStyle(),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            button.Click += (_, __) =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    MSSQLToolPackage._logger?.Error(ex, "Results analytics action failed.");
                    status.Text = LocalizationManager.Format("The action failed: {0}", ex.Message);
                }
            };

            return button;
        }

        /// <summary>
        /// Fills the operator combo and hooks Enter in the value box.
        /// </summary>
        private void BuildFilterControls()
        {
            // The column list is built when a result set is latched, because the
            // number of entries depends on it. The operators and the value box do not.
            foreach (string operatorKey in OperatorKeys)
            {
                // Localized captions, added in OperatorKeys order so a combo index is also a key
                // index.
                filterOperators.Items.Add(T(operatorKey));
            }

            filterOperators.SelectedIndex = 0;

            // Enter applies immediately; any tick already scheduled by typing still fires once
            // afterwards.
            filterValue.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Return)
                {
                    ApplyView();
                    e.Handled = true;
                }
            };
            // Shows "All columns" until a result set fills the selection.
            UpdateFilterColumnCaption();
        }

        /// <summary>
        /// Builds the column-choice popup: Select all and Deselect all on top and a scrolling
        /// checkbox list below. StaysOpen is true, so WPF does not close it on an outside click;
        /// instead a window-level PreviewMouseDown hook is added while it is open and removed when
        /// it closes. The toggle and IsOpen drive each other.
        /// </summary>
        private void BuildFilterColumnPopup()
        {
            var content = new DockPanel { LastChildFill = true, Width = DefaultFieldWidth };

            var header = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            header.Children.Add(CreateSmallButton("Select all", () => SetAllFilterColumns(true)));
            header.Children.Add(CreateSmallButton("Deselect all", () => SetAllFilterColumns(false)));
            DockPanel.SetDock(header, Dock.Top);
            content.Children.Add(header);

            var scroll = new ScrollViewer
            {
                MaxHeight = 320,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = filterColumnList
            };
            content.Children.Add(scroll);

            filterColumnPopup.Child = new Border
            {
                Background = ThemeBrush("ToolThemeBackgroundBrush", SystemColors.WindowBrush),
                BorderBrush = ThemeBrush("ToolThemeBorderBrush", new SolidColorBrush(Color.FromRgb(191, 199, 209))),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8),
                Child = content,
            };
            filterColumnPopup.PlacementTarget = filterColumnToggle;
            // The checkbox list is built on first open after a result set change, and the
            // outside-click hook is attached to the hosting window only while the popup is open.
            filterColumnPopup.Opened += (_, __) =>
            {
                EnsureFilterColumnList();
                Window window = Window.GetWindow(this);
                if (window != null)
                {
                    window.PreviewMouseDown += OnFilterColumnWindowMouseDown;
                }
            };
            // Closing by any route unchecks the toggle; its Unchecked handler then sets IsOpen
            // false, which is already the case.
            filterColumnPopup.Closed += (_, __) =>
            {
                Window window = Window.GetWindow(this);
                if (window != null)
                {
                    window.PreviewMouseDown -= OnFilterColumnWindowMouseDown;
                }

                filterColumnToggle.IsChecked = false;
            };
            filterColumnToggle.Checked += (_, __) => filterColumnPopup.IsOpen = true;
            filterColumnToggle.Unchecked += (_, __) => filterColumnPopup.IsOpen = false;
        }

        /// <summary>
        /// Closes the popup when a mouse press lands outside it. Presses on the toggle are ignored
        /// here so the toggle's own Unchecked handler closes it, rather than this closing it and
        /// the toggle click reopening it.
        /// </summary>
        private void OnFilterColumnWindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!filterColumnPopup.IsOpen)
            {
                return;
            }

            DependencyObject source = e.OriginalSource as DependencyObject;
            if (IsDescendant(source, filterColumnPopup.Child) ||
                IsDescendant(source, filterColumnToggle))
            {
                return;
            }

            filterColumnPopup.IsOpen = false;
        }

        /// <summary>
        /// Walks up from node through visual parents, or logical parents for non-visual elements
        /// such as text runs, for at most 32 steps, and reports whether ancestor is met. An element
        /// more than 32 levels below the ancestor counts as outside.
        /// </summary>
        private static bool IsDescendant(DependencyObject node, DependencyObject ancestor)
        {
            if (node == null || ancestor == null)
            {
                return false;
            }

            for (int guard = 0; node != null && guard < 32; guard++, node = node is Visual || node is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                if (ReferenceEquals(node, ancestor))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Selects every column of the new source for searching, drops the old checkboxes and marks
        /// the list dirty so it is rebuilt on next open. Example: a 12-column table leaves ordinals
        /// 0 to 11 selected.
        /// </summary>
        private void ResetFilterColumns()
        {
            filterColumnsSelected.Clear();
            if (source != null)
            {
                for (int ordinal = 0; ordinal < source.Columns.Count; ordinal++)
                {
                    filterColumnsSelected.Add(ordinal);
                }
            }

            filterColumnChecks.Clear();
            filterColumnList.Children.Clear();
            filterColumnListDirty = true;
            UpdateFilterColumnCaption();
        }

        /// <summary>
        /// Builds one checkbox per source column when the list is dirty, ticked from
        /// filterColumnsSelected. The flag is cleared first, so a failure does not rebuild on every
        /// open, and the early return for a missing source still clears the suppression in finally.
        /// </summary>
        private void EnsureFilterColumnList()
        {
            if (!filterColumnListDirty)
            {
                return;
            }
            filterColumnListDirty = false;

            suppressFilterColumnChange = true;
            try
            {
                filterColumnList.Children.Clear();
                filterColumnChecks.Clear();
                if (source == null)
                {
                    return;
                }

                for (int ordinal = 0; ordinal < source.Columns.Count; ordinal++)
                {
                    DataColumn column = source.Columns[ordinal];
                    // A copy per iteration, so each checkbox's handlers refer to their own column
                    // rather than the loop's final value.
                    int capturedOrdinal = ordinal;
                    var check = new CheckBox
                    {
                        Content = GridAnalytics.DisplayName(column),
                        IsChecked = filterColumnsSelected.Contains(ordinal),
                        Margin = new Thickness(0, 2, 0, 2),
                        ToolTip = GridAnalytics.FriendlyTypeName(column)
                    };
                    check.Checked += (_, __) => SetFilterColumnSelected(capturedOrdinal, true);
                    check.Unchecked += (_, __) => SetFilterColumnSelected(capturedOrdinal, false);
                    filterColumnChecks[ordinal] = check;
                    filterColumnList.Children.Add(check);
                }
            }
            finally
            {
                suppressFilterColumnChange = false;
            }
        }

        /// <summary>
        /// Keeps the selection set in step with one checkbox, unless code is changing the boxes
        /// itself.
        /// </summary>
        private void SetFilterColumnSelected(int ordinal, bool selected)
        {
            if (suppressFilterColumnChange)
            {
                return;
            }

            if (selected)
            {
                filterColumnsSelected.Add(ordinal);
            }
            else
            {
                filterColumnsSelected.Remove(ordinal);
            }

            UpdateFilterColumnCaption();
        }

        /// <summary>
        /// Rebuilds the selection from scratch and sets every checkbox to match. Suppression keeps
        /// each box's handler from also adding or removing its ordinal; the list is built first so
        /// boxes not yet created do not come up with stale ticks.
        /// </summary>
        private void SetAllFilterColumns(bool selected)
        {
            EnsureFilterColumnList();

            suppressFilterColumnChange = true;
            try
            {
                filterColumnsSelected.Clear();
                if (source != null)
                {
                    for (int ordinal = 0; ordinal < source.Columns.Count; ordinal++)
                    {
                        if (selected)
                        {
                            filterColumnsSelected.Add(ordinal);
                        }
                    }
                }

                foreach (KeyValuePair<int, CheckBox> item in filterColumnChecks)
                {
                    item.Value.IsChecked = selected;
                }
            }
            finally
            {
                suppressFilterColumnChange = false;
            }

            UpdateFilterColumnCaption();
        }

        /// <summary>
        /// Caption for the toggle. A table with no columns, or every column ticked, reads "All
        /// columns"; none ticked reads "No columns selected"; otherwise the count. Example: 3 of 12
        /// ticked gives "3 column(s) selected".
        /// </summary>
        private void UpdateFilterColumnCaption()
        {
            int totalColumns = source == null ? 0 : source.Columns.Count;
            string caption;
            if (totalColumns == 0)
            {
                caption = T("All columns");
            }
            else if (filterColumnsSelected.Count >= totalColumns)
            {
                caption = T("All columns");
            }
            else if (filterColumnsSelected.Count == 0)
            {
                caption = T("No columns selected");
            }
            else
            {
                caption = LocalizationManager.Format(
                    "{0} column(s) selected",
                    filterColumnsSelected.Count);
            }

            filterColumnToggle.Content = caption + "  ▾";
        }

        /// <summary>
        /// Ticked ordinals in ascending order, limited to the current source's column range, so a
        /// stale ordinal from a wider table is dropped.
        /// </summary>
        private List<int> SelectedFilterOrdinals()
        {
            var ordinals = new List<int>();
            if (source == null)
            {
                return ordinals;
            }

            foreach (int ordinal in filterColumnsSelected.OrderBy(item => item))
            {
                if (ordinal >= 0 && ordinal < source.Columns.Count)
                {
                    ordinals.Add(ordinal);
                }
            }

            return ordinals;
        }

        /// <summary>
        /// Item 0 means nothing is frozen and items 1 to 10 freeze that many columns; suppression
        /// keeps the initial selection from announcing itself.
        /// </summary>
        private void BuildFreezeSelector()
        {
            suppressFreezeChange = true;
            try
            {
                freezeCount.Items.Clear();
                freezeCount.Items.Add(T("No fixed columns"));
                for (int count = 1; count <= 10; count++)
                {
                    freezeCount.Items.Add(LocalizationManager.Format("First {0} column(s)", count));
                }

                freezeCount.SelectedIndex = 0;
            }
            finally
            {
                suppressFreezeChange = false;
            }
        }

        /// <summary>
        /// Pins the first <paramref name="count"/> visible columns. They stay in
        /// place while the rest scroll horizontally.
        /// </summary>
        private void SetFrozenColumns(int count, bool announce)
        {
            // Clamped to the built columns. Example: asking for 5 with 3 visible columns freezes
            // 3, and SyncFreezeSelector moves the combo to "First 3" without raising another
            // change.
            int value = Math.Max(0, Math.Min(count, dataGrid.Columns.Count));
            frozenColumns = value;
            dataGrid.FrozenColumnCount = value;
            SyncFreezeSelector();
            if (announce)
            {
                status.Text = value == 0
                    ? T("Columns unfrozen.")
                    : LocalizationManager.Format("First {0} column(s) frozen.", value);
            }
        }

        /// <summary>
        /// Shows the frozen count in the combo without triggering it. Counts above 10, reachable
        /// through "Freeze up to this column", show as the last item, "First 10 column(s)".
        /// </summary>
        private void SyncFreezeSelector()
        {
            if (freezeCount.Items.Count == 0)
            {
                return;
            }

            suppressFreezeChange = true;
            try
            {
                freezeCount.SelectedIndex = Math.Min(frozenColumns, freezeCount.Items.Count - 1);
            }
            finally
            {
                suppressFreezeChange = false;
            }
        }
        /// <summary>
        /// One text column per StatsColumns entry, in the same order.
        /// </summary>
        private void BuildStatsColumns()
        {
            foreach (StatsColumnDefinition definition in StatsColumns)
            {
                statsGrid.Columns.Add(TextColumn(
                    definition.Header,
                    definition.Path,
                    definition.Width,
                    definition.RightAlign));
            }
        }

        /// <summary>
        /// One-way text column with ellipsis trimming, vertical centring and optional right
        /// alignment; the header is localized.
        /// </summary>
        private static DataGridTextColumn TextColumn(string header, string path, double width, bool rightAlign = false)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(6, 0, 6, 0)));
            if (rightAlign)
            {
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            }

            return new DataGridTextColumn
            {
                Header = T(header),
                Binding = new Binding(path) { Mode = BindingMode.OneWay },
                ElementStyle = style,
                Width = new DataGridLength(width)
            };
        }

        /// <summary>Re-reads the result sets from the editor and recomputes.</summary>
        public void Refresh()
        {
            // Re-entry guard: loading a result set raises selection and layout events that could
            // call Refresh again mid-pass.
            if (refreshing)
            {
                return;
            }

            // A tool window can hand us several refresh ticks in a row; one pass is
            // enough and a glance is far cheaper than recounting a big result.
            if ((DateTime.UtcNow - lastRefreshUtc).TotalMilliseconds < 400)
            {
                return;
            }
            lastRefreshUtc = DateTime.UtcNow;

            refreshing = true;
            try
            {
                // Remembered before the picker is cleared, so the same position is offered again
                // after re-reading the tables.
                int chosen = Math.Max(0, resultSets.SelectedIndex);
                // Null and column-less tables are dropped, so tables and the picker items keep
                // identical indices.
                tables = GridAccess.GetDataTables() ?? new List<DataTable>();
                tables = tables.Where(table => table != null && table.Columns.Count > 0).ToList();

                // Clearing and refilling the items and setting SelectedIndex all raise
                // SelectionChanged; LoadSelectedResult is called once explicitly after this block
                // instead.
                suppressResultSetChange = true;
                try
                {
                    resultSets.Items.Clear();
                    for (int i = 0; i < tables.Count; i++)
                    {
                        DataTable table = tables[i];
                        resultSets.Items.Add(LocalizationManager.Format(
                            "Result {0}: {1} row(s) x {2} column(s)",
                            i + 1, table.Rows.Count, table.Columns.Count));
                    }
                    resultSets.Visibility = tables.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                    if (tables.Count > 0)
                    {
                        // Clamped to the new count. Example: result 3 was chosen, now only two
                        // tables exist, so index 1 (Result 2) is selected.
                        resultSets.SelectedIndex = Math.Min(chosen, tables.Count - 1);
                    }
                }
                finally
                {
                    suppressResultSetChange = false;
                }

                LoadSelectedResult();

                // No usable table: everything bound to the previous result is cleared and the
                // summary says no data is available.
                if (source == null)
                {
                    analytics = new GridAnalyticsResult();
                    displayed = null;
                    dataGrid.ItemsSource = null;
                    dataGrid.FrozenColumnCount = 0;
                    dataGrid.Columns.Clear();
                    frozenColumns = 0;
                    SyncFreezeSelector();
                    statsGrid.ItemsSource = null;
                    statsView = null;
                    viewNote = string.Empty;
                    statsNote = string.Empty;
                    summary.Text = T("No results grid with data is available.");
                    UpdateStatus();
                }
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Error(ex, "Could not analyze the results grid.");
                status.Text = LocalizationManager.Format("Could not analyze the results grid: {0}", ex.Message);
            }
            finally
            {
                refreshing = false;
            }
        }

        /// <summary>
        /// Loads the chosen result set after a user pick; Refresh's own repopulation is skipped
        /// here.
        /// </summary>
        private void OnResultSetChanged()
        {
            if (suppressResultSetChange)
            {
                return;
            }

            LoadSelectedResult();
        }

        /// <summary>
        /// Makes the picked table the source and rebuilds everything that depends on it. An
        /// out-of-range index falls back to the first table; with no table the view and statistics
        /// are cleared. Every call, including one from Refresh on the same table, clears the hidden
        /// columns, sort keys, frozen count and column search position.
        /// </summary>
        private void LoadSelectedResult()
        {
            int index = resultSets.SelectedIndex;
            if (index < 0 || index >= tables.Count)
            {
                index = 0;
            }

            source = tables.Count > 0 ? tables[index] : null;
            if (source == null)
            {
                // The analysis for the previous table is cancelled in both branches, so its result
                // cannot land on a cleared view.
                CancelAnalysis();
                analytics = new GridAnalyticsResult();
                displayed = null;
                dataGrid.ItemsSource = null;
                dataGrid.FrozenColumnCount = 0;
                dataGrid.Columns.Clear();
                frozenColumns = 0;
                SyncFreezeSelector();
                statsGrid.ItemsSource = null;
                statsView = null;
                selectionSummary.Text = string.Empty;
                viewNote = string.Empty;
                statsNote = string.Empty;
                UpdateStatus();
                return;
            }

            CancelAnalysis();

            // A different result set is a different table; carry nothing over that
            // refers to columns that may not exist any more.
            hiddenOrdinals.Clear();
            // A new sort list, frozen count and column search position start fresh for the loaded
            // table.
            sorts.Clear();
            frozenColumns = 0;
            lastFoundOrdinal = -1;
            lastColumnNeedle = string.Empty;
            // Every column becomes searchable again, and the popup is rebuilt on next open.
            ResetFilterColumns();
            selectionSummary.Text = T("Select cells to see their statistics.");
            // The grid is shown first; the statistics follow from the background analysis.
            ApplyView();
            AnalyzeAsync(source);
        }

        /// <summary>
        /// Shows a names-only scaffold at once, so the statistics grid and field list are usable
        /// immediately, then computes the real statistics on a thread-pool task. The result is
        /// applied on the UI thread only if its token was not cancelled and the same table is still
        /// the source; otherwise it is dropped.
        /// </summary>
        private void AnalyzeAsync(DataTable table)
        {
            CancelAnalysis();

            var fields = new List<GridColumnInsight>();
            for (int ordinal = 0; ordinal < table.Columns.Count; ordinal++)
            {
                DataColumn column = table.Columns[ordinal];
                fields.Add(new GridColumnInsight
                {
                    Ordinal = ordinal,
                    Name = GridAnalytics.DisplayName(column),
                    DataType = column.DataType.Name
                });
            }

            var scaffold = new GridAnalyticsResult
            {
                RowCount = table.Rows.Count,
                ColumnCount = table.Columns.Count,
                SampledRows = 0,
                Columns = fields
            };
            // The scaffold reports zero sampled rows and empty figures until the real result
            // replaces it.
            ApplyStatistics(scaffold);
            allFields = fields;
            RebuildFieldList();

            // The statistics are computed off the UI thread and replace the scaffold unless another
            // result set was loaded meanwhile.
            var cts = analysisCts = new CancellationTokenSource();
            // The token source is held in a local as well as the field, so the completion check
            // reads this run's token even after another run has replaced the field.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    GridAnalyticsResult result = GridAnalytics.Analyze(table, GridAnalytics.DefaultRowCap, cts.Token);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Both checks are needed: cancellation covers a newer analysis, and the
                        // reference test covers a source changed without cancelling.
                        if (cts.IsCancellationRequested || !ReferenceEquals(source, table)) return;
                        ApplyStatistics(result);
                        allFields = result.Columns;
                        RebuildFieldList();
                    }));
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // OperationCanceledException is not caught here; it ends the discarded task
                    // without being logged.
                    MSSQLToolPackage._logger?.Debug(ex, "Could not compute the column statistics.");
                }
            });
        }

        /// <summary>
        /// Takes the current token source out of the field before cancelling, so a later call finds
        /// nothing to cancel; a source already disposed elsewhere is ignored.
        /// </summary>
        private void CancelAnalysis()
        {
            CancellationTokenSource previous = analysisCts;
            analysisCts = null;
            if (previous == null)
            {
                return;
            }

            try
            {
                previous.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Stores a result and moves its table to the newest position, then evicts from the front
        /// past three tables. Example: with A, B, C stored, adding D evicts A, while re-adding B
        /// only moves it to the end.
        /// </summary>
        private void RememberStatistics(DataTable table, GridAnalyticsResult result)
        {
            statsCache[table] = result;
            statsCacheOrder.Remove(table);
            statsCacheOrder.Add(table);
            while (statsCacheOrder.Count > 3)
            {
                DataTable oldest = statsCacheOrder[0];
                statsCacheOrder.RemoveAt(0);
                statsCache.Remove(oldest);
            }
        }

        /// <summary>
        /// Makes result the current statistics. It wraps the insights in a new filtered view,
        /// updates the headline and coverage note, and reapplies the statistics filter. The
        /// ItemsSource swap runs under updatingStats, so its selection change does not jump the
        /// data grid.
        /// </summary>
        private void ApplyStatistics(GridAnalyticsResult result)
        {
            analytics = result;

            updatingStats = true;
            try
            {
                statsView = new ListCollectionView(result.Columns);
                statsView.Filter = StatsFilterPredicate;
                statsGrid.ItemsSource = statsView;
            }
            finally
            {
                updatingStats = false;
            }

            summary.Text = LocalizationManager.Format(
                "{0} row(s), {1} column(s) | empty cells {2}% | duplicate rows {3}",
                result.RowCount,
                result.ColumnCount,
                result.NullCellPercent,
                result.DuplicateRows);
            // Truncated means the analysis stopped at a row cap; the note then gives how many rows
            // the figures cover.
            statsNote = result.Truncated
                ? LocalizationManager.Format(
                    "Statistics cover a sample of the first {0} of {1} row(s).",
                    result.SampledRows,
                    result.RowCount)
                : T("Statistics cover every row in the grid.");
            UpdateStatus();
            ApplyStatsFilter();
        }

        /// <summary>
        /// Keeps a statistics row when the filter is empty, when its name or type contains the text
        /// case-insensitively, or when the text is exactly its ordinal. Example: "3" keeps the
        /// column at ordinal 3 and any column whose name or type contains "3".
        /// </summary>
        private bool StatsFilterPredicate(object item)
        {
            GridColumnInsight column = item as GridColumnInsight;
            if (column == null)
            {
                return false;
            }

            string needle = (statsFilter.Text ?? string.Empty).Trim();
            if (needle.Length == 0)
            {
                return true;
            }

            return column.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                || column.DataType.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                || Convert.ToString(column.Ordinal, CultureInfo.CurrentCulture) == needle;
        }

        /// <summary>
        /// Re-runs StatsFilterPredicate over the current list; failures while the grid is
        /// mid-update are only logged.
        /// </summary>
        private void ApplyStatsFilter()
        {
            if (statsView == null)
            {
                return;
            }

            try
            {
                statsView.Refresh();
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not filter the column statistics.");
            }
        }

        /// <summary>
        /// A user pick in the statistics grid focuses that column; selections made in code carry
        /// updatingStats and are ignored.
        /// </summary>
        private void OnStatsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (updatingStats)
            {
                return;
            }

            FocusGridColumn(statsGrid.SelectedItem as GridColumnInsight);
        }

        /// <summary>
        /// Maps an insight to its grid column through the displayed table's column name, which is
        /// also the grid column's SortMemberPath. A hidden column only gets a note. Otherwise the
        /// column is highlighted, its field row selected and the grid scrolled to it on the first
        /// row.
        /// </summary>
        private void FocusGridColumn(GridColumnInsight insight)
        {
            if (insight == null || displayed == null)
            {
                return;
            }

            int ordinal = insight.Ordinal;
            if (ordinal < 0 || ordinal >= displayed.Columns.Count)
            {
                return;
            }

            string sortKey = displayed.Columns[ordinal].ColumnName;
            DataGridColumn target = dataGrid.Columns.FirstOrDefault(item => string.Equals(item.SortMemberPath, sortKey, StringComparison.Ordinal));
            if (target == null)
            {
                viewNote = LocalizationManager.Format(
                    "Column {0} is hidden; tick it in the field list to see it.",
                    insight.Name);
                UpdateStatus();
                return;
            }

            // The selection is cleared before highlighting because the SelectedCellsChanged
            // handler clears column highlights; the reverse order would wipe the highlight just
            // set.
            dataGrid.UnselectAll();
            HighlightGridColumn(sortKey);
            SelectFieldRow(insight);

            if (dataGrid.Items.Count == 0)
            {
                return;
            }

            try
            {
                // Scrolling to the first item with the target column moves the grid horizontally
                // to that column.
                dataGrid.ScrollIntoView(dataGrid.Items[0], target);
            }
            catch (Exception ex)
            {
                // Not realized while the grid is empty or mid layout pass.
                MSSQLToolPackage._logger?.Debug(ex, "Could not scroll to the selected column.");
            }
        }
        /// <summary>
        /// Clears the active field row and removes the per-column cell style, so every column falls
        /// back to the grid-wide CellStyle.
        /// </summary>
        private void ClearColumnHighlight()
        {
            ClearActiveFieldRow();

            foreach (DataGridColumn column in dataGrid.Columns)
            {
                column.ClearValue(DataGridColumn.CellStyleProperty);
            }
        }

        /// <summary>
        /// Gives the named column the highlight style and strips it from all others, so at most one
        /// column stays highlighted.
        /// </summary>
        private void HighlightGridColumn(string name)
        {
            foreach (DataGridColumn column in dataGrid.Columns)
            {
                if (!string.Equals(column.SortMemberPath, name, StringComparison.Ordinal))
                {
                    column.ClearValue(DataGridColumn.CellStyleProperty);
                    continue;
                }

                if (columnHighlightStyle == null)
                {
                    columnHighlightStyle = new Style(typeof(DataGridCell), dataGrid.CellStyle);
                    columnHighlightStyle.Setters.Add(new Setter(Control.BackgroundProperty, ColumnHighlightBrush));
                }

                column.CellStyle = columnHighlightStyle;
            }
        }

        /// <summary>
        /// When exactly one cell is current and selected, selects the statistics row of its column;
        /// multi-cell selections and changes made in code are ignored.
        /// </summary>
        private void OnCurrentCellChanged(object sender, EventArgs e)
        {
            if (bulkSelecting || updatingStats || analytics == null || displayed == null)
            {
                return;
            }

            if (dataGrid.SelectedCells.Count != 1 || dataGrid.CurrentCell.Column == null)
            {
                return;
            }

            string sortKey = Convert.ToString(dataGrid.CurrentCell.Column.SortMemberPath);
            if (string.IsNullOrEmpty(sortKey))
            {
                return;
            }

            SelectStatisticsRowForColumn(sortKey);
        }

        /// <summary>
        /// Finds the insight by ordinal in the full analytics list rather than in the filtered
        /// statistics grid.
        /// </summary>
        private void SelectStatisticsRow(int ordinal)
        {
            if (analytics == null)
            {
                return;
            }

            GridColumnInsight insight = analytics.Columns.FirstOrDefault(item => item.Ordinal == ordinal);
            if (insight != null)
            {
                SelectStatisticsRow(insight);
            }
        }

        /// <summary>
        /// Matches by display name among the statistics grid's items, which is the filtered view,
        /// so a column hidden by the statistics filter is not found and the selection stays as it
        /// was. With repeated display names the first one wins.
        /// </summary>
        private void SelectStatisticsRowForColumn(string columnName)
        {
            if (displayed == null || string.IsNullOrEmpty(columnName))
            {
                return;
            }

            if (!displayed.Columns.Contains(columnName))
            {
                return;
            }

            string displayName = GridAnalytics.DisplayName(displayed.Columns[columnName]);
            GridColumnInsight insight = null;
            foreach (object item in statsGrid.Items)
            {
                GridColumnInsight candidate = item as GridColumnInsight;
                if (candidate != null && string.Equals(candidate.Name, displayName, StringComparison.Ordinal))
                {
                    insight = candidate;
                    break;
                }
            }

            if (insight != null)
            {
                SelectStatisticsRow(insight);
            }
        }

        /// <summary>
        /// Selects and scrolls to the row under updatingStats, so OnStatsSelectionChanged does not
        /// turn the change into FocusGridColumn, which would clear the user's cell selection.
        /// </summary>
        private void SelectStatisticsRow(GridColumnInsight insight)
        {
            if (insight == null)
            {
                return;
            }

            updatingStats = true;
            try
            {
                statsGrid.SelectedItem = insight;
                statsGrid.ScrollIntoView(insight);
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not select the statistics row.");
            }
            finally
            {
                updatingStats = false;
            }
        }

        /// <summary>
        /// Joins the notes with two spaces, or shows whichever one is set. Example: "3 matching
        /// row(s)." plus the coverage note gives both on one line.
        /// </summary>
        private void UpdateStatus()
        {
            if (string.IsNullOrEmpty(viewNote))
            {
                status.Text = statsNote;
                return;
            }

            if (string.IsNullOrEmpty(statsNote))
            {
                status.Text = viewNote;
                return;
            }

            status.Text = viewNote + "  " + statsNote;
        }

        /// <summary>
        /// Runs the value search and rebuilds the grid over the source. With search text, rows are
        /// scanned in source order up to ScanCap; rows with any matching chosen column count as
        /// matches, and cells that also contain the text are recorded for highlight and navigation.
        /// The grid always shows every row through a fresh sorted DataView, and notes, navigation
        /// and sort arrows are then refreshed. Search text with no columns ticked only sets a
        /// status message and changes nothing.
        /// </summary>
        private void ApplyView()
        {
            if (source == null)
            {
                return;
            }

            string needle = (filterValue.Text ?? string.Empty).Trim();
            // Maps the localized combo choice back to its untranslated key; an out-of-range index
            // falls back to Contains.
            string opKey = filterOperators.SelectedIndex >= 0 && filterOperators.SelectedIndex < OperatorKeys.Length
                ? OperatorKeys[filterOperators.SelectedIndex]
                : "Contains";
            bool filtering = needle.Length > 0;
            List<int> desired = filtering ? SelectedFilterOrdinals() : null;
            if (filtering && (desired == null || desired.Count == 0))
            {
                status.Text = T("Select at least one column to search.");
                return;
            }

            // Cleared before the scan so earlier highlights and navigation cannot outlive a new
            // search, including one that fails below.
            matchedCells.Clear();
            matchHits.Clear();
            matchHitsCapped = false;

            // Which rows (and which of their cells) match. We keep an exact
            // DataRow-to-cell map here, because after sorting, display row N and
            // source row N are not the same row any more.
            int scanned = 0;
            int matched = 0;
            // scanned counts rows tested and matched counts rows that passed. Example: an
            // 80,000-row table stops at 50,000 scanned, which later adds the "Scanned the first"
            // note.
            if (filtering)
            {
                var hits = new List<int>();
                try
                {
                    foreach (DataRow row in source.Rows)
                    {
                        if (scanned >= ScanCap)
                        {
                            break;
                        }

                        scanned++;
                        if (!MatchRow(row, desired, opKey, needle, hits))
                        {
                            continue;
                        }

                        matched++;
                        // A row can match without a highlightable cell, for example Greater than;
                        // it then counts in matched but adds nothing to the highlight map.
                        if (hits.Count == 0)
                        {
                            continue;
                        }

                        matchedCells[row] = new HashSet<int>(hits);
                        foreach (int ordinal in hits)
                        {
                            // Only the navigation list is capped; matchedCells keeps every
                            // matching cell of the row, so highlighting covers more than
                            // Previous/Next reaches.
                            if (matchHits.Count >= MatchHitCap)
                            {
                                matchHitsCapped = true;
                                break;
                            }

                            matchHits.Add(new MatchHit { Row = row, Ordinal = ordinal });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A scan failure keeps the grid as it was, with the match state already
                    // cleared, so no highlight remains.
                    MSSQLToolPackage._logger?.Debug(ex, "Searching the results grid failed.");
                    return;
                }
            }

            // The grid shows every row; matches are highlighted, not filtered out.
            displayed = source;
            // Skips the column rebuild when only the search changed; see ColumnSignature.
            BuildDataColumns();

            // A new DataView each time makes the grid regenerate its rows, which re-runs the
            // per-cell match converter against the new matchedCells.
            var view = new DataView(displayed);
            string sortKeys = BuildSortExpression();
            dataGrid.ItemsSource = view;
            if (sortKeys.Length > 0)
            {
                view.Sort = sortKeys;
            }

            if (filtering)
            {
                // Three outcomes: no matching rows; rows matched but no cell literally contains
                // the text, as with comparison operators; or cells to highlight and walk.
                if (matched == 0)
                {
                    viewNote = LocalizationManager.Format("Nothing matches '{0}'.", needle);
                }
                else if (matchHits.Count == 0)
                {
                    viewNote = LocalizationManager.Format("{0} matching row(s).", matched);
                }
                else
                {
                    viewNote = LocalizationManager.Format(
                        "{0} matching cell(s) in {1} row(s).",
                        matchHits.Count,
                        matched);
                    if (matchHitsCapped)
                    {
                        viewNote += "  " + LocalizationManager.Format(
                            "Only the first {0} matching cells are listed for Previous/Next.",
                            MatchHitCap);
                    }
                }

                // Every outcome says when rows past the cap were never tested, "Nothing matches"
                // included.
                if (scanned < source.Rows.Count)
                {
                    // Only said when rows were left untested, that is when the table has more rows
                    // than ScanCap.
                    viewNote += "  " + LocalizationManager.Format("Scanned the first {0} row(s).", ScanCap);
                }
            }
            else
            {
                viewNote = string.Empty;
            }

            // Navigation restarts at "0 / N" and the sort arrows are reapplied to columns that may
            // just have been rebuilt.
            ResetMatchNavigation();
            UpdateStatus();
            UpdateSortArrows();
        }

        /// <summary>
        /// Tests the row against each chosen column with the operator and returns true if any
        /// passes. hits is refilled with the ordinals that both pass and literally contain the
        /// operand. Example: Greater than with "100" on a cell holding 250 passes, but "250" does
        /// not contain "100", so the row matches with no hit. Ordinals outside the row's table are
        /// skipped.
        /// </summary>
        internal static bool MatchRow(
            DataRow row,
            IList<int> columns,
            string opKey,
            string operand,
            IList<int> hits)
        {
            if (row == null || row.Table == null || columns == null)
            {
                return false;
            }

            bool any = false;
            if (hits != null)
            {
                hits.Clear();
            }

            for (int i = 0; i < columns.Count; i++)
            {
                int ordinal = columns[i];
                if (ordinal < 0 || ordinal >= row.Table.Columns.Count)
                {
                    continue;
                }

                object value = row[ordinal];
                if (!Matches(value, opKey, operand))
                {
                    continue;
                }

                any = true;
                if (hits != null && CellContains(value, operand))
                {
                    hits.Add(ordinal);
                }
            }

            return any;
        }

        /// <summary>
        /// A cell is highlighted / jumpable as a "match" only when it literally
        /// contains the search text (case-insensitive). Equals / Starts with /
        /// Greater than rows still match, but we never paint a cell that does not
        /// obviously show the operand, so highlight stays predictable.
        /// </summary>
        internal static bool CellContains(object value, string needle)
        {
            // NULL and an empty needle never count, so Not equals rows that match on NULL cells
            // are counted but not painted.
            if (value == null || value == DBNull.Value || string.IsNullOrEmpty(needle))
            {
                return false;
            }

            string text = Convert.ToString(value, CultureInfo.CurrentCulture);
            return !string.IsNullOrEmpty(text)
                && text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Forgets the current match position and shows "0 / N"; both buttons are enabled only when
        /// there is something to walk.
        /// </summary>
        private void ResetMatchNavigation()
        {
            matchIndex = -1;
            matchCounter.Text = matchHits.Count == 0 ? string.Empty : "0 / " + matchHits.Count.ToString(CultureInfo.CurrentCulture);
            if (previousMatchButton != null)
            {
                previousMatchButton.IsEnabled = matchHits.Count > 0;
            }

            if (nextMatchButton != null)
            {
                nextMatchButton.IsEnabled = matchHits.Count > 0;
            }
        }

        private void GoToPreviousMatch()
        {
            GoToMatch(-1);
        }

        private void GoToNextMatch()
        {
            GoToMatch(1);
        }

        /// <summary>
        /// Moves through matchHits with wraparound. The first Next goes to the first hit and the
        /// first Previous to the last. After that the index moves by delta modulo the count;
        /// example with 5 hits, at 0, Previous gives (0 - 1 + 5) % 5 = 4.
        /// </summary>
        private void GoToMatch(int delta)
        {
            if (matchHits.Count == 0)
            {
                status.Text = T("No matching cells. Search for a value first.");
                return;
            }

            if (matchIndex < 0)
            {
                matchIndex = delta < 0 ? matchHits.Count - 1 : 0;
            }
            else
            {
                matchIndex = (matchIndex + delta + matchHits.Count) % matchHits.Count;
            }

            ShowMatch(matchHits[matchIndex], matchIndex + 1);
        }

        /// <summary>
        /// Selects and scrolls to one matching cell and updates the counter and status. A hidden
        /// column only gets a note, and a row not found among the grid items gets a status message
        /// instead.
        /// </summary>
        private void ShowMatch(MatchHit hit, int position)
        {
            if (hit == null || displayed == null)
            {
                return;
            }

            if (hit.Ordinal < 0 || hit.Ordinal >= displayed.Columns.Count)
            {
                return;
            }

            DataColumn dataColumn = displayed.Columns[hit.Ordinal];
            DataGridColumn gridColumn = dataGrid.Columns.FirstOrDefault(item => string.Equals(item.SortMemberPath, dataColumn.ColumnName, StringComparison.Ordinal));
            if (gridColumn == null)
            {
                viewNote = LocalizationManager.Format(
                    "Column {0} is hidden; tick it in the field list to see it.",
                    GridAnalytics.DisplayName(dataColumn));
                UpdateStatus();
                return;
            }

            // Looked up by DataRow reference because the grid shows a sorted DataView, where item
            // N need not be source row N.
            DataRowView item = FindRowView(hit.Row);
            if (item == null)
            {
                status.Text = T("That row is still loading; try again.");
                return;
            }

            try
            {
                var jump = new DataGridCellInfo(item, gridColumn);
                dataGrid.SelectedCells.Clear();
                dataGrid.CurrentCell = jump;
                dataGrid.SelectedCells.Add(jump);
                dataGrid.ScrollIntoView(item, gridColumn);
                dataGrid.Focus();
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not jump to the matching cell.");
            }

            // position is 1-based, as passed by GoToMatch.
            matchCounter.Text = string.Format(CultureInfo.CurrentCulture, "{0} / {1}", position, matchHits.Count);
            status.Text = LocalizationManager.Format(
                "Match {0} of {1}: column {2}.",
                position,
                matchHits.Count,
                GridAnalytics.DisplayName(dataColumn));
        }

        /// <summary>
        /// Linear scan of the grid's items, comparing each DataRowView's row by reference; cost
        /// grows with the row count.
        /// </summary>
        private DataRowView FindRowView(DataRow row)
        {
            if (row == null)
            {
                return null;
            }

            foreach (object item in dataGrid.Items)
            {
                DataRowView view = item as DataRowView;
                if (view != null && ReferenceEquals(view.Row, row))
                {
                    return view;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a DataView sort string in priority order, bracketing each name and doubling any
        /// closing bracket. Example: keys [Total] descending then [a]b] ascending give "[Total]
        /// DESC, [a]]b] ASC". No keys gives an empty string, which ApplyView leaves unapplied.
        /// </summary>
        private string BuildSortExpression()
        {
            var parts = new List<string>();
            foreach (SortKey key in sorts)
            {
                if (key == null || string.IsNullOrEmpty(key.Column))
                {
                    continue;
                }

                parts.Add("[" + key.Column.Replace("]", "]]") + "] " + (key.Descending ? "DESC" : "ASC"));
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Sets each column's arrow from sorts; since OnSorting cancels the grid's own sorting, the
        /// grid never sets these itself.
        /// </summary>
        private void UpdateSortArrows()
        {
            foreach (DataGridColumn column in dataGrid.Columns)
            {
                SortKey key = sorts.FirstOrDefault(item => item.Column == Convert.ToString(column.SortMemberPath));
                column.SortDirection = key == null ? (ListSortDirection?)null : key.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            }
        }

        private void BuildDataColumns()
        {
            // Typing a value rebuilds the visible grid on every keystroke; do not
            // re-create the same columns when the column set did not change.
            if (displayed != null)
            {
                // The kept columns still get the current frozen count clamped to their number.
                string signature = ColumnSignature(displayed);
                if (string.Equals(signature, columnsSignature, StringComparison.Ordinal) && dataGrid.Columns.Count > 0)
                {
                    // The kept columns still take the frozen count, which a new result set resets.
                    dataGrid.FrozenColumnCount = Math.Min(frozenColumns, dataGrid.Columns.Count);
                    SyncFreezeSelector();
                    return;
                }
                columnsSignature = signature;
            }

            // Changing the column set with columns frozen would leave an invalid
            // frozen count; pin that down before (and after) the rebuild.
            dataGrid.FrozenColumnCount = 0;
            // Every column is recreated, which also resets any width set by dragging or Auto-fit.
            dataGrid.Columns.Clear();
            if (displayed == null)
            {
                frozenColumns = 0;
                SyncFreezeSelector();
                return;
            }

            // One template column per visible source column. Its TextBlock binds the DataRowView
            // value four times through cellText for text, tooltip, italic style and grey brush,
            // and binds the whole row with the ordinal as parameter to cellMatch for the match
            // background.
            for (int ordinal = 0; ordinal < displayed.Columns.Count; ordinal++)
            {
                if (hiddenOrdinals.Contains(ordinal))
                {
                    continue;
                }

                DataColumn column = displayed.Columns[ordinal];
                var factory = new FrameworkElementFactory(typeof(TextBlock));
                factory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                factory.SetValue(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0));
                factory.SetBinding(TextBlock.TextProperty, new Binding(column.ColumnName) { Converter = cellText });
                factory.SetBinding(FrameworkElement.ToolTipProperty, new Binding(column.ColumnName) { Converter = cellText });
                factory.SetBinding(TextBlock.FontStyleProperty, new Binding(column.ColumnName) { Converter = cellText, ConverterParameter = "style" });
                factory.SetBinding(TextBlock.ForegroundProperty, new Binding(column.ColumnName) { Converter = cellText, ConverterParameter = "brush" });
                factory.SetBinding(
                    TextBlock.BackgroundProperty,
                    new Binding(".")
                    {
                        Converter = cellMatch,
                        ConverterParameter = ordinal
                    });

                // SortMemberPath holds the raw column name; other code uses it to map a grid
                // column back to its DataColumn.
                var gridColumn = new DataGridTemplateColumn
                {
                    Header = BuildColumnHeader(column, ordinal),
                    CellTemplate = new DataTemplate { VisualTree = factory },
                    SortMemberPath = column.ColumnName,
                    CanUserResize = true,
                    Width = ColumnWidth(column)
                };
                dataGrid.Columns.Add(gridColumn);
            }

            // Clamped again to the built count and stored back. Example: 4 frozen with only 2
            // columns left visible keeps 2 from now on.
            dataGrid.FrozenColumnCount = Math.Min(frozenColumns, dataGrid.Columns.Count);
            frozenColumns = dataGrid.FrozenColumnCount;
            SyncFreezeSelector();
        }

        /// <summary>
        /// Key built from the column count, every column name and the sorted hidden ordinals.
        /// Example: columns Id, Name, Total with Name hidden give "3|Id,Name,Total,|1,". Any
        /// difference forces BuildDataColumns to rebuild.
        /// </summary>
        private string ColumnSignature(DataTable table)
        {
            var signature = new StringBuilder();
            signature.Append(table.Columns.Count).Append('|');
            foreach (DataColumn column in table.Columns)
            {
                signature.Append(column.ColumnName).Append(',');
            }

            signature.Append('|');
            foreach (int hidden in hiddenOrdinals.OrderBy(item => item))
            {
                signature.Append(hidden).Append(',');
            }

            return signature.ToString();
        }

        /// <summary>
        /// Uses the width recorded on the column when it is plausible; otherwise
        /// every column starts at the minimum field width.
        /// </summary>
        private static DataGridLength ColumnWidth(DataColumn column)
        {
            // The recorded width is read through its invariant text and used only between 40 and
            // 900 pixels. Example: a recorded 1200 falls back to 150.
            if (column.ExtendedProperties.Contains("columnWidthInPixels"))
            {
                double recorded;
                if (double.TryParse(
                        Convert.ToString(column.ExtendedProperties["columnWidthInPixels"], CultureInfo.InvariantCulture),
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out recorded)
                    && recorded >= 40
                    && recorded <= 900)
                {
                    return new DataGridLength(recorded);
                }
            }

            return new DataGridLength(MinimumFieldWidth);
        }

        /// <summary>
        /// Two-line header: the display name in semibold and the friendly type name below. The
        /// context menu is created on first open, so columns the user never right-clicks cost no
        /// menu.
        /// </summary>
        private object BuildColumnHeader(DataColumn column, int ordinal)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 2, 0, 2)
            };

            panel.Children.Add(new TextBlock
            {
                Text = GridAnalytics.DisplayName(column),
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = GridAnalytics.DisplayName(column)
            });

            panel.Children.Add(new TextBlock
            {
                Text = GridAnalytics.FriendlyTypeName(column),
                FontSize = 10,
                Opacity = 0.65
            });

            // The header menu is built once, on first opening.
            panel.ContextMenuOpening += (_, __) =>
            {
                if (panel.ContextMenu == null)
                {
                    panel.ContextMenu = BuildHeaderMenu(column, ordinal);
                }
            };

            return panel;
        }

        /// <summary>
        /// Menu for one header. Sorting, hiding, copying the name, freezing and top values capture
        /// this column and its ordinal. "Freeze up to this column" counts visible columns: on the
        /// third visible column it freezes 3, and if the grid column is not found IndexOf gives -1,
        /// which freezes 0.
        /// </summary>
        private ContextMenu BuildHeaderMenu(DataColumn column, int ordinal)
        {
            return new ContextMenu
            {
                Items =
                {
                    MenuItem("Sort ascending", () => SetSort(column.ColumnName, false)),
                    MenuItem("Sort descending", () => SetSort(column.ColumnName, true)),
                    new Separator(),
                    MenuItem("Hide column", () =>
                    {
                        hiddenOrdinals.Add(ordinal);
                        ApplyView();
                    }),
                    MenuItem("Copy column name", () => Clipboard.SetText(GridAnalytics.DisplayName(column))),
                    MenuItem("Freeze up to this column", () =>
                    {
                        int index = dataGrid.Columns.IndexOf(
                            dataGrid.Columns.FirstOrDefault(item => item.SortMemberPath == column.ColumnName));
                        SetFrozenColumns(index + 1, announce: true);
                    }),
                    MenuItem("Unfreeze columns", () => SetFrozenColumns(0, announce: true)),
                    new Separator(),
                    MenuItem("Top values", () =>
                    {
                        // Top values are looked up by display name in the whole-table analytics; a
                        // missing insight makes ShowTopValues do nothing.
                        GridColumnInsight insight = analytics?.Columns.FirstOrDefault(
                            item => item.Name == GridAnalytics.DisplayName(column));
                        ShowTopValues(insight);
                    })
                }
            };
        }

        /// <summary>
        /// Localized menu item whose command failures go to the debug log only, with no status
        /// message.
        /// </summary>
        private static MenuItem MenuItem(string text, Action action)
        {
            var item = new MenuItem { Header = T(text) };
            item.Click += (_, __) =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    MSSQLToolPackage._logger?.Debug(ex, "Results panel command failed.");
                }
            };

            return item;
        }

        /// <summary>
        /// Sort rules. Without Shift, picking a column not yet sorted replaces all keys. With Shift
        /// it is appended as a lower-priority key. Picking a column already sorted sets its
        /// direction when it is the only key or Shift is held, and otherwise removes it. Example:
        /// keys [A asc, B asc], no Shift, Sort descending on B leaves only [A asc].
        /// </summary>
        private void SetSort(string columnName, bool descending)
        {
            bool keepOthers = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            SortKey existing = sorts.FirstOrDefault(item => item.Column == columnName);

            if (existing != null)
            {
                if (keepOthers || sorts.Count == 1)
                {
                    existing.Descending = descending;
                }
                else
                {
                    sorts.Remove(existing);
                }
            }
            else
            {
                if (!keepOthers)
                {
                    sorts.Clear();
                }
                sorts.Add(new SortKey { Column = columnName, Descending = descending });
            }

            ApplyView();
        }

        private void OnSorting(object sender, DataGridSortingEventArgs e)
        {
            // A header click selects the column; sorting goes through the header menu.
            e.Handled = true;
        }

        /// <summary>
        /// Checkable menu of every column of the displayed table; each click flips that ordinal in
        /// the hidden list and rebuilds the view, and the last item shows them all.
        /// </summary>
        private void ShowColumnMenu()
        {
            if (displayed == null)
            {
                return;
            }

            var menu = new ContextMenu();
            for (int ordinal = 0; ordinal < displayed.Columns.Count; ordinal++)
            {
                int captured = ordinal;
                DataColumn column = displayed.Columns[ordinal];
                var item = new MenuItem
                {
                    Header = GridAnalytics.DisplayName(column),
                    IsCheckable = true,
                    IsChecked = !hiddenOrdinals.Contains(ordinal)
                };
                item.Click += (_, __) =>
                {
                    if (hiddenOrdinals.Contains(captured))
                    {
                        hiddenOrdinals.Remove(captured);
                    }
                    else
                    {
                        hiddenOrdinals.Add(captured);
                    }

                    ApplyView();
                };
                menu.Items.Add(item);
            }

            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("Show all columns", () =>
            {
                hiddenOrdinals.Clear();
                ApplyView();
            }));
            menu.PlacementTarget = this;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Finds the next column matching the text, starting after the last found ordinal. Example:
        /// a hit at ordinal 4 makes the next Enter search from 5. With no further hit the position
        /// resets, so the next Enter starts from the first column again. A hidden match is unhidden
        /// first so it can be focused.
        /// </summary>
        private void FindNextColumn()
        {
            if (displayed == null)
            {
                status.Text = T("No result set is available.");
                return;
            }

            string needle = (columnSearch.Text ?? string.Empty).Trim();
            if (needle.Length == 0)
            {
                status.Text = T("Type part of a column name.");
                columnSearch.Focus();
                return;
            }

            // Pressing Enter repeatedly steps through the matching columns; typing a
            // different name starts again from the front.
            if (!string.Equals(needle, lastColumnNeedle, StringComparison.Ordinal))
            {
                lastColumnNeedle = needle;
                lastFoundOrdinal = -1;
            }

            int startAt = lastFoundOrdinal < 0 ? 0 : lastFoundOrdinal + 1;
            // GridAnalytics.FindColumn returns a negative value when nothing at or after startAt
            // matches.
            int ordinal = GridAnalytics.FindColumn(displayed.Columns, needle, startAt);
            if (ordinal < 0)
            {
                status.Text = LocalizationManager.Format("No column matches '{0}'.", needle);
                lastFoundOrdinal = -1;
                return;
            }

            lastFoundOrdinal = ordinal;
            DataColumn found = displayed.Columns[ordinal];
            string displayName = GridAnalytics.DisplayName(found);
            string sortKey = found.ColumnName;

            if (hiddenOrdinals.Contains(ordinal))
            {
                hiddenOrdinals.Remove(ordinal);
                ApplyView();
            }

            FocusColumn(sortKey, ordinal);
            // The position counts all columns of the result, including hidden ones.
            status.Text = LocalizationManager.Format(
                "Column '{0}'  ({1} of {2})",
                displayName,
                ordinal + 1,
                displayed.Columns.Count);
        }

        /// <summary>
        /// Enter steps to the next matching column and Escape empties the box, which also resets
        /// the search position through TextChanged.
        /// </summary>
        private void OnColumnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                FindNextColumn();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                columnSearch.Text = string.Empty;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Selects the column's cell in the first row, scrolls to it and selects its statistics
        /// row. The statistics row is still selected when the grid has no rows.
        /// </summary>
        private void FocusColumn(string columnName, int ordinal)
        {
            DataGridColumn target = dataGrid.Columns.FirstOrDefault(item => string.Equals(item.SortMemberPath, columnName, StringComparison.Ordinal));
            if (target == null)
            {
                return;
            }

            if (dataGrid.Items.Count > 0)
            {
                object anyRow = dataGrid.Items[0];
                var cell = new DataGridCellInfo(anyRow, target);
                try
                {
                    dataGrid.SelectedCells.Clear();
                    dataGrid.CurrentCell = cell;
                    dataGrid.SelectedCells.Add(cell);
                    dataGrid.ScrollIntoView(anyRow, target);

                    // On a wide result the grid hasn't laid out its columns yet, so
                    // the first ScrollIntoView can land short. Laying out and asking
                    // again brings the column into view.
                    dataGrid.UpdateLayout();
                    dataGrid.ScrollIntoView(anyRow, target);
                }
                catch (Exception ex)
                {
                    // Ctrl+F while the grid is empty, sorting, or not yet arranged.
                    MSSQLToolPackage._logger?.Debug(ex, "Could not scroll to the found column.");
                }
            }

            SelectStatisticsRow(ordinal);
        }

        /// <summary>
        /// Resets text, operator and column choice, then applies once. The text and operator
        /// changes can already have run ApplyView or started the timer, so the timer is stopped to
        /// avoid one more pass 250 ms later.
        /// </summary>
        private void ClearFilters()
        {
            filterValue.Text = string.Empty;
            if (filterOperators.Items.Count > 0)
            {
                filterOperators.SelectedIndex = 0;
            }

            SetAllFilterColumns(true);
            filterColumnPopup.IsOpen = false;
            applyTimer.Stop();
            ApplyView();
        }

        private void ScheduleApplyView()
        {
            // A debounce, because typing a long value into Find would otherwise
            // rebuild the visible copy of the result set on every keystroke.
            applyTimer.Stop();
            // Stop then Start restarts the 250 ms interval on each keystroke.
            applyTimer.Start();
        }

        /// <summary>
        /// Keyboard shortcuts for the whole control. Ctrl+Shift+F must be tested before Ctrl+F,
        /// because the Ctrl+F test also holds when Shift is down. F3 walks matches when there are
        /// any, Shift+F3 backwards, and otherwise finds the next column. Escape clears the column
        /// search when it has focus and every value filter otherwise.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                columnSearch.Focus();
                columnSearch.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                filterValue.Focus();
                filterValue.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.F3)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && matchHits.Count > 0)
                {
                    GoToPreviousMatch();
                }
                else if (matchHits.Count > 0)
                {
                    GoToNextMatch();
                }
                else
                {
                    FindNextColumn();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                if (columnSearch.IsKeyboardFocusWithin)
                {
                    columnSearch.Text = string.Empty;
                }
                else
                {
                    ClearFilters();
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Opens the value of the first selected cell, found through the column's SortMemberPath in
        /// the displayed table, in a separate window; nothing happens with no selection.
        /// </summary>
        private void OnCellDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (dataGrid.SelectedCells.Count == 0)
                {
                    return;
                }

                DataGridCellInfo cell = dataGrid.SelectedCells[0];
                if (cell.Item == null)
                {
                    return;
                }

                DataRowView view = cell.Item as DataRowView;
                if (view == null)
                {
                    return;
                }

                string name = Convert.ToString(cell.Column.SortMemberPath);
                DataColumn column = displayed.Columns.Cast<DataColumn>().FirstOrDefault(item => item.ColumnName == name);
                if (column == null)
                {
                    return;
                }

                object value = view.Row[column];
                CellValueWindow.Show(this, GridAnalytics.DisplayName(column), GridAnalytics.FriendlyTypeName(column), value);
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not show the cell value.");
            }
        }

        private void OnStatsDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ShowTopValues(statsGrid.SelectedItem as GridColumnInsight);
        }

        /// <summary>
        /// Lists the insight's top values with counts and shares. Each share is taken over the sum
        /// of the listed counts, not over all non-null cells. Example: counts 6, 3 and 1 give
        /// 60.0%, 30.0% and 10.0%. The header line shows the insight's own distinct and non-null
        /// totals.
        /// </summary>
        private void ShowTopValues(GridColumnInsight insight)
        {
            if (insight == null)
            {
                return;
            }

            if (insight.TopValues.Count == 0)
            {
                status.Text = LocalizationManager.Format(
                    "Column {0} has no values to list.",
                    insight.Name);
                return;
            }

            var builder = new StringBuilder();
            int nonNull = 0;
            foreach (KeyValuePair<string, int> pair in insight.TopValues)
            {
                nonNull += pair.Value;
            }

            builder.AppendLine(LocalizationManager.Format(
                "{0} distinct value(s), {1} non-empty cell(s) sampled",
                insight.Distinct,
                insight.NonNull));
            builder.AppendLine();
            foreach (KeyValuePair<string, int> pair in insight.TopValues)
            {
                double share = nonNull == 0 ? 0 : pair.Value * 100.0 / nonNull;
                builder.AppendLine(pair.Key + "\t" + pair.Value.ToString(CultureInfo.CurrentCulture) + "\t" + share.ToString("0.0", CultureInfo.CurrentCulture) + "%");
            }

            TextReportWindow.Show(
                this,
                LocalizationManager.Format("Top values: {0}", insight.Name),
                builder.ToString());
        }

        /// <summary>
        /// Summarizes the selected cells: distinct rows and columns, nulls and non-nulls, distinct
        /// texts, the longest text and numeric sum, minimum and maximum. Example: cells 4, NULL,
        /// "x" and 6 give 3 non-null, 1 null, 2 numeric, sum 10, min 4, max 6, average 5. Cells
        /// whose column cannot be resolved are skipped.
        /// </summary>
        private void UpdateSelectionStatistics()
        {
            try
            {
                int totalCells = dataGrid.SelectedCells.Count;
                if (totalCells == 0)
                {
                    selectionSummary.Text = T("Select cells to see their statistics.");
                    return;
                }

                var rows = new HashSet<DataRowView>();
                var columns = new HashSet<string>(StringComparer.Ordinal);
                var distinct = new HashSet<string>(StringComparer.Ordinal);
                int nonNull = 0;
                int nulls = 0;
                int maxLength = 0;
                decimal sum = 0;
                decimal? min = null;
                decimal? max = null;
                int numeric = 0;

                // Built once per call, so each selected cell finds its DataColumn by name without
                // scanning the column collection.
                Dictionary<string, DataColumn> byName = null;
                if (displayed != null)
                {
                    byName = new Dictionary<string, DataColumn>(displayed.Columns.Count, StringComparer.Ordinal);
                    foreach (DataColumn each in displayed.Columns)
                    {
                        byName[each.ColumnName] = each;
                    }
                }

                foreach (DataGridCellInfo cell in dataGrid.SelectedCells)
                {
                    DataRowView view = cell.Item as DataRowView;
                    if (view == null)
                    {
                        continue;
                    }

                    string columnName = Convert.ToString(cell.Column.SortMemberPath);
                    DataColumn column = null;
                    if (byName != null && !string.IsNullOrEmpty(columnName))
                    {
                        byName.TryGetValue(columnName, out column);
                    }

                    if (column == null)
                    {
                        continue;
                    }

                    rows.Add(view);
                    columns.Add(GridAnalytics.DisplayName(column));
                    object value = view.Row[column];
                    // NULL cells count as nulls only; they add nothing to distinct, length or
                    // numeric figures.
                    if (value == null || value == DBNull.Value)
                    {
                        nulls++;
                        continue;
                    }

                    nonNull++;
                    string text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
                    // Distinct is taken on the displayed text, so 1 and "1" in the same selection
                    // count once.
                    distinct.Add(text);
                    if (text.Length > maxLength)
                    {
                        maxLength = text.Length;
                    }

                    decimal number;
                    if (TryNumber(value, text, out number))
                    {
                        numeric++;
                        sum += number;
                        min = min.HasValue && min.Value <= number ? min : number;
                        max = max.HasValue && max.Value >= number ? max : number;
                    }
                }

                selectionSummary.Text = LocalizationManager.Format(
                    "Selection: {0} cell(s), {1} row(s), {2} column(s)",
                    totalCells,
                    rows.Count,
                    columns.Count);
                // One selected cell describes its whole column; a larger selection shows figures
                // for the selection only. The local name shadows the summary field.
                GridColumnInsight summary = totalCells == 1 ? DescribeSelectedColumn(columns, nonNull, nulls, distinct.Count, maxLength, numeric, sum, min, max) : BuildSelectionInsight(columns, nonNull, nulls, distinct.Count, maxLength, numeric, sum, min, max);

                ShowSingleInsight(summary);
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not summarize the selected cells.");
            }
        }

        /// <summary>
        /// Turns selection totals into an insight for display. The name is the single column's name
        /// or "Selection", and numeric fields show "-" when no value was numeric. Numbers use up to
        /// four decimals, so 10 / 3 shows as 3.3333.
        /// </summary>
        private GridColumnInsight BuildSelectionInsight(
            ICollection<string> columns,
            int nonNull,
            int nulls,
            int distinct,
            int maxLength,
            int numeric,
            decimal sum,
            decimal? min,
            decimal? max)
        {
            string name = columns.Count == 1
                ? columns.First()
                : T("Selection");
            return new GridColumnInsight
            {
                Ordinal = 0,
                Name = name,
                DataType = LocalizationManager.Format("{0} column(s)", columns.Count),
                NonNull = nonNull,
                NullCount = nulls,
                Distinct = distinct,
                MaxLength = maxLength,
                IsNumeric = numeric > 0,
                Sum = numeric > 0 ? sum.ToString("0.####", CultureInfo.CurrentCulture) : "-",
                Average = numeric > 0 ? (sum / numeric).ToString("0.####", CultureInfo.CurrentCulture) : "-",
                Minimum = min.HasValue ? min.Value.ToString("0.####", CultureInfo.CurrentCulture) : "-",
                Maximum = max.HasValue ? max.Value.ToString("0.####", CultureInfo.CurrentCulture) : "-"
            };
        }

        /// <summary>
        /// Recomputes the figures over the column's first 100,000 table rows in source order,
        /// ignoring the selection totals passed in. columns holds display names, so this path is
        /// taken only when the display name is also a column name of the table; otherwise the
        /// selection totals are shown.
        /// </summary>
        private GridColumnInsight DescribeSelectedColumn(
            ICollection<string> columns,
            int nonNull,
            int nulls,
            int distinct,
            int maxLength,
            int numeric,
            decimal sum,
            decimal? min,
            decimal? max)
        {
            string columnName = columns.Count == 1 ? columns.First() : null;
            DataTable table = displayed;
            if (string.IsNullOrEmpty(columnName) || table == null || !table.Columns.Contains(columnName))
            {
                return BuildSelectionInsight(columns, nonNull, nulls, distinct, maxLength, numeric, sum, min, max);
            }

            int ordinal = table.Columns[columnName].Ordinal;
            // Caps the scan. Example: a 250,000-row table reads rows 0 to 99,999.
            int sampled = Math.Min(table.Rows.Count, 100000);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int observedNulls = 0;
            int observedNonNull = 0;
            int observedMaxLength = 0;
            int observedNumeric = 0;
            decimal observedSum = 0;
            decimal? observedMin = null;
            decimal? observedMax = null;

            for (int rowIndex = 0; rowIndex < sampled; rowIndex++)
            {
                object value = table.Rows[rowIndex][ordinal];
                if (value == null || value == DBNull.Value)
                {
                    observedNulls++;
                    continue;
                }

                observedNonNull++;
                string text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
                seen.Add(text);
                if (text.Length > observedMaxLength)
                {
                    observedMaxLength = text.Length;
                }

                decimal number;
                if (!TryNumber(value, text, out number))
                {
                    continue;
                }

                observedNumeric++;
                observedSum += number;
                observedMin = observedMin.HasValue && observedMin.Value <= number ? observedMin : number;
                observedMax = observedMax.HasValue && observedMax.Value >= number ? observedMax : number;
            }

            return new GridColumnInsight
            {
                Ordinal = ordinal,
                Name = columnName,
                DataType = table.Columns[ordinal].DataType.Name,
                NonNull = observedNonNull,
                NullCount = observedNulls,
                Distinct = seen.Count,
                MaxLength = observedMaxLength,
                IsNumeric = observedNumeric > 0,
                Sum = observedNumeric > 0 ? observedSum.ToString("0.####", CultureInfo.CurrentCulture) : "-",
                Average = observedNumeric > 0 ? (observedSum / observedNumeric).ToString("0.####", CultureInfo.CurrentCulture) : "-",
                Minimum = observedMin.HasValue ? observedMin.Value.ToString("0.####", CultureInfo.CurrentCulture) : "-",
                Maximum = observedMax.HasValue ? observedMax.Value.ToString("0.####", CultureInfo.CurrentCulture) : "-"
            };
        }

        private void ShowSingleInsight(GridColumnInsight insight)
        {
            if (insight == null)
            {
                return;
            }

            // The selection insight is only shown; analytics keeps the whole table's statistics,
            // so Copy statistics, Top values and ordinal lookups still work on the full table.
            statsText.Text = FormatInsight(insight);
        }

        /// <summary>
        /// Builds the expanded field list: a header with a collapse button docked right, the filter
        /// box, Select all and Deselect all, and the scrolling list. Filter text rebuilds the list
        /// on each keystroke, and the bulk buttons act only on fields the filter shows.
        /// </summary>
        private FrameworkElement CreateFieldPanel()
        {
            var panel = new DockPanel
            {
                LastChildFill = true
            };

            var header = new DockPanel
            {
                LastChildFill = true,
                Margin = new Thickness(0, 0, 0, 6)
            };

            var collapse = new Button
            {
                Content = "◀",
                Width = 20,
                Height = 20,
                Padding = new Thickness(0),
                FontSize = 9,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Focusable = false,
                ToolTip = LocalizationManager.T("Collapse the field list")
            };
            collapse.Click += (_, __) => SetFieldPanelCollapsed(true);
            DockPanel.SetDock(collapse, Dock.Right);
            header.Children.Add(collapse);
            header.Children.Add(new TextBlock
            {
                Text = LocalizationManager.T("Fields"),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            DockPanel.SetDock(header, Dock.Top);
            panel.Children.Add(header);

            fieldFilter.TextChanged += (_, __) => RebuildFieldList();
            DockPanel.SetDock(fieldFilter, Dock.Top);
            panel.Children.Add(fieldFilter);

            var bulk = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            Button showAll = CreateSmallButton("Select all", () => SetAllFieldsVisible(true));
            showAll.ToolTip = LocalizationManager.T("Show every field in the list.");
            Button hideAll = CreateSmallButton("Deselect all", () => SetAllFieldsVisible(false));
            hideAll.ToolTip = LocalizationManager.T("Hide every field in the list.");
            bulk.Children.Add(showAll);
            bulk.Children.Add(hideAll);
            DockPanel.SetDock(bulk, Dock.Top);
            panel.Children.Add(bulk);

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 6, 0),
                Content = fieldList
            };
            panel.Children.Add(scroll);

            return panel;
        }

        /// <summary>
        /// Six-pixel splitter in column 1 that resizes column 0 against column 2; when a drag ends
        /// the new width is remembered for the next expand.
        /// </summary>
        private GridSplitter CreateFieldSplitter()
        {
            var style = new Style(typeof(GridSplitter));
            // A faint background that turns blue on hover.
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromArgb(18, 0, 0, 0))));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(198, 215, 236))));
            style.Triggers.Add(hover);

            var splitter = new GridSplitter
            {
                Width = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                ResizeDirection = GridResizeDirection.Columns,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                Cursor = Cursors.SizeWE,
                Style = style,
                ToolTip = LocalizationManager.T("Drag to resize the field list")
            };
            splitter.DragCompleted += (_, __) => RememberFieldWidth();
            return splitter;
        }

        /// <summary>
        /// Narrow clickable strip with a rotated "Fields" label that takes column 0 while the panel
        /// is collapsed; a click expands it.
        /// </summary>
        private FrameworkElement CreateCollapsedFieldStrip()
        {
            var content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(new TextBlock
            {
                Text = "▶",
                FontSize = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.7,
                Margin = new Thickness(0, 0, 0, 8)
            });
            content.Children.Add(new TextBlock
            {
                Text = LocalizationManager.T("Fields"),
                LayoutTransform = new RotateTransform(90),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 11,
                Opacity = 0.75
            });

            var strip = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(14, 0, 0, 0)),
                CornerRadius = new CornerRadius(3),
                Cursor = Cursors.Hand,
                ToolTip = LocalizationManager.T("Expand the field list"),
                Child = content
            };
            strip.MouseLeftButtonUp += (_, __) => SetFieldPanelCollapsed(false);
            return strip;
        }

        /// <summary>
        /// Ticks or unticks every column that the Fields filter currently shows.
        /// With no filter text this covers the whole result set.
        /// </summary>
        private void SetAllFieldsVisible(bool visible)
        {
            // Collects the ordinals the filter shows. Example: filter "date" over 30 fields, 4 of
            // which match, affects only those 4.
            if (allFields == null || allFields.Count == 0)
            {
                return;
            }

            string needle = (fieldFilter.Text ?? string.Empty).Trim();
            var affected = new List<int>();
            foreach (GridColumnInsight column in allFields)
            {
                if (needle.Length > 0 && !MatchesField(column, needle))
                {
                    continue;
                }

                affected.Add(column.Ordinal);
            }

            if (affected.Count == 0)
            {
                return;
            }

            string message;
            if (visible)
            {
                foreach (int ordinal in affected)
                {
                    hiddenOrdinals.Remove(ordinal);
                }

                message = LocalizationManager.Format("Showing {0} field(s).", affected.Count);
            }
            else
            {
                foreach (int ordinal in affected)
                {
                    // Checked before adding so an ordinal is listed once even if already hidden.
                    if (!hiddenOrdinals.Contains(ordinal))
                    {
                        hiddenOrdinals.Add(ordinal);
                    }
                }

                message = LocalizationManager.Format("Hiding {0} field(s).", affected.Count);
            }

            // ApplyView rebuilds the grid columns, then RebuildFieldList recreates the rows so
            // their checkboxes show the new hidden state.
            ApplyView();
            RebuildFieldList();
            status.Text = message;
        }

        /// <summary>
        /// The field list collapses to a thin strip so the grid can take the whole
        /// width on a wide result, and opens again from the strip.
        /// </summary>
        private void SetFieldPanelCollapsed(bool collapsed)
        {
            // Nothing to do before the panel exists or when the state already matches.
            if (fieldPanel == null || fieldPanelCollapsed == collapsed)
            {
                return;
            }

            if (collapsed)
            {
                // The width is saved before collapsing, because ApplyFieldPanelState overwrites
                // the column width with the strip width.
                RememberFieldWidth();
            }

            fieldPanelCollapsed = collapsed;
            ApplyFieldPanelState();
        }

        /// <summary>
        /// Keeps the current column width for the next expand when it is a plain pixel width of at
        /// least 150; star or auto widths are ignored.
        /// </summary>
        private void RememberFieldWidth()
        {
            if (fieldColumn == null || !fieldColumn.Width.IsAbsolute)
            {
                return;
            }

            double width = fieldColumn.Width.Value;
            if (width >= MinimumFieldWidth)
            {
                expandedFieldWidth = width;
            }
        }

        /// <summary>
        /// Shows either the panel and splitter or the strip, and sets the column width to match.
        /// MinWidth drops to 0 when collapsed; otherwise the 150 minimum would override the
        /// 26-pixel strip width.
        /// </summary>
        private void ApplyFieldPanelState()
        {
            if (fieldPanel == null || collapsedFieldStrip == null || fieldColumn == null)
            {
                return;
            }

            bool collapsed = fieldPanelCollapsed;
            fieldPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            collapsedFieldStrip.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
            fieldSplitter.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            fieldColumn.MinWidth = collapsed ? 0 : MinimumFieldWidth;
            fieldColumn.Width = new GridLength(collapsed ? CollapsedFieldWidth : expandedFieldWidth);
        }

        private void RebuildFieldList()
        {
            // Rows are added in batches; bumping the generation counter lets a
            // half-finished list be thrown away cheaply.
            fieldGeneration++;
            // Any batch still queued from an earlier build sees the changed generation and stops.
            fieldQueue = null;
            fieldList.Children.Clear();
            fieldRows.Clear();
            activeFieldRow = null;
            List<GridColumnInsight> columns = allFields;
            if (columns == null)
            {
                return;
            }

            // Filter text matches name or type, case-insensitively.
            string needle = (fieldFilter.Text ?? string.Empty).Trim();
            var filtered = new List<GridColumnInsight>();
            foreach (GridColumnInsight column in columns)
            {
                if (needle.Length > 0 && !MatchesField(column, needle))
                {
                    continue;
                }
                filtered.Add(column);
            }

            fieldQueue = filtered;
            fieldIndex = 0;
            LoadFieldBatch(fieldGeneration);
        }

        /// <summary>
        /// Adds up to 40 rows per pass and queues the rest at Background priority, so input and
        /// rendering run between passes. Example: 130 fields load as 40, 40, 40 and 10 over four
        /// passes. A pass from an older generation returns at once.
        /// </summary>
        private void LoadFieldBatch(int generation)
        {
            if (generation != fieldGeneration || fieldQueue == null)
            {
                return;
            }

            int end = Math.Min(fieldQueue.Count, fieldIndex + 40);
            while (fieldIndex < end)
            {
                fieldList.Children.Add(CreateFieldRow(fieldQueue[fieldIndex]));
                fieldIndex++;
            }

            if (fieldIndex < fieldQueue.Count)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => LoadFieldBatch(generation)));
            }
            else
            {
                fieldQueue = null;
            }
        }

        /// <summary>
        /// Case-insensitive substring test on name or data type; null names or types count as
        /// empty.
        /// </summary>
        private static bool MatchesField(GridColumnInsight column, string needle)
        {
            if (column == null)
            {
                return false;
            }

            return (column.Name ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                || (column.DataType ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// One field row: a checkbox that hides or shows the column and rebuilds the view, and the
        /// column name. Clicking the row outside the checkbox focuses the column in the grid and
        /// marks the row active; hover colouring skips the active row so its colour stays.
        /// </summary>
        private UIElement CreateFieldRow(GridColumnInsight column)
        {
            int ordinal = column.Ordinal;
            var row = new DockPanel
            {
                LastChildFill = true,
                Margin = new Thickness(0, 1, 0, 1)
            };

            var visible = new CheckBox
            {
                IsChecked = !hiddenOrdinals.Contains(ordinal),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = LocalizationManager.T("Show or hide this column")
            };
            // Checking and unchecking rebuild the view at once; hidden ordinals are stored without
            // duplicates.
            visible.Checked += (_, __) =>
            {
                hiddenOrdinals.Remove(ordinal);
                ApplyView();
            };
            visible.Unchecked += (_, __) =>
            {
                if (!hiddenOrdinals.Contains(ordinal))
                {
                    hiddenOrdinals.Add(ordinal);
                }
                ApplyView();
            };
            DockPanel.SetDock(visible, Dock.Left);
            row.Children.Add(visible);

            var name = new TextBlock
            {
                Text = column.Name,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = LocalizationManager.Format(
                    "{0} ({1}) - click to jump to this column",
                    column.Name,
                    column.DataType)
            };
            name.MouseLeftButtonUp += (_, __) =>
            {
            };
            row.Children.Add(name);

            Border host = new Border
            {
                Child = row,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(2, 1, 2, 1),
                Cursor = Cursors.Hand
            };
            host.MouseEnter += (_, __) =>
            {
                if (!ReferenceEquals(activeFieldRow, host))
                {
                    host.Background = FieldHoverBrush;
                }
            };
            host.MouseLeave += (_, __) =>
            {
                if (!ReferenceEquals(activeFieldRow, host))
                {
                    host.Background = Brushes.Transparent;
                }
            };
            host.MouseLeftButtonUp += (_, e) =>
            {
                // Clicks on the checkbox only toggle visibility and must not also focus the
                // column.
                if (IsInsideCheckBox(e.OriginalSource as DependencyObject))
                {
                    return;
                }

                FocusGridColumn(column);
                SelectFieldRow(host);
            };

            // The rebuilt row replaces any older entry for the ordinal, so lookups reach the row
            // on screen.
            fieldRows[ordinal] = host;
            return host;
        }

        /// <summary>
        /// Makes row the single active row: the previous one returns to transparent and this one
        /// takes the active colour.
        /// </summary>
        private void SelectFieldRow(Border row)
        {
            if (activeFieldRow != null && !ReferenceEquals(activeFieldRow, row))
            {
                activeFieldRow.Background = Brushes.Transparent;
            }

            activeFieldRow = row;
            row.Background = FieldActiveBrush;
        }

        private void ClearActiveFieldRow()
        {
            if (activeFieldRow == null)
            {
                return;
            }

            activeFieldRow.Background = Brushes.Transparent;
            activeFieldRow = null;
        }

        /// <summary>
        /// Marks the row for insight when it is in the current list; a column filtered out of the
        /// list clears the active row instead.
        /// </summary>
        private void SelectFieldRow(GridColumnInsight insight)
        {
            Border row;
            if (insight != null && fieldRows.TryGetValue(insight.Ordinal, out row))
            {
                SelectFieldRow(row);
            }
            else
            {
                ClearActiveFieldRow();
            }
        }

        /// <summary>
        /// Maps a grid column name to its ordinal in the displayed table and then to the matching
        /// field insight; unknown names give null.
        /// </summary>
        private GridColumnInsight FieldForColumn(string columnName)
        {
            if (allFields == null || displayed == null || string.IsNullOrEmpty(columnName))
            {
                return null;
            }

            if (!displayed.Columns.Contains(columnName))
            {
                return null;
            }

            int ordinal = displayed.Columns.IndexOf(columnName);
            return allFields.FirstOrDefault(item => item.Ordinal == ordinal);
        }

        private void SelectFieldRowForColumn(string columnName)
        {
            SelectFieldRow(FieldForColumn(columnName));
        }

        /// <summary>
        /// Keeps the highlighted field row in step with the grid's current cell.
        /// </summary>
        private void SyncFieldRowFromGrid()
        {
            // A current cell without a column, as after clearing, clears the active row.
            DataGridColumn column = dataGrid.CurrentCell.Column;
            string sortKey = column == null ? null : Convert.ToString(column.SortMemberPath);
            if (string.IsNullOrEmpty(sortKey))
            {
                ClearActiveFieldRow();
                return;
            }

            SelectFieldRowForColumn(sortKey);
        }

        /// <summary>
        /// A single click on a column header selects the whole column (every cell
        /// of it), so the user can see which column the panel is describing.
        /// </summary>
        private void OnGridPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only clicks that land inside a column header select; clicks on cells or on the
            // resize gripper fall through.
            try
            {
                // Do not interfere with a resize drag of the column edge.
                if (IsInsideHeaderGripper(e.OriginalSource as DependencyObject))
                {
                    return;
                }

                DataGridColumnHeader header = FindColumnHeader(e.OriginalSource as DependencyObject);
                DataGridColumn column = header == null ? null : header.Column;
                string columnName = column == null ? null : Convert.ToString(column.SortMemberPath);
                if (string.IsNullOrEmpty(columnName))
                {
                    return;
                }

                SelectWholeColumn(columnName);
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not select the clicked column.");
            }
        }

        /// <summary>Selects every cell of the column, up to ColumnSelectionCap rows.</summary>
        private void SelectWholeColumn(string columnName)
        {
            // Uses the grid's scroll viewer, so adding many cells to the selection does not leave
            // the view scrolled elsewhere; the offsets are saved first and restored after.
            if (displayed == null || string.IsNullOrEmpty(columnName))
            {
                return;
            }

            DataGridColumn gridColumn = dataGrid.Columns.FirstOrDefault(item => string.Equals(item.SortMemberPath, columnName, StringComparison.Ordinal));
            if (gridColumn == null)
            {
                viewNote = LocalizationManager.Format(
                    "Column {0} is hidden; tick it in the field list to see it.",
                    GridAnalytics.DisplayName(displayed.Columns[columnName]));
                UpdateStatus();
                return;
            }

            ScrollViewer scroller = FindScrollViewer(dataGrid);
            double horizontal = scroller == null ? 0.0 : scroller.HorizontalOffset;
            double vertical = scroller == null ? 0.0 : scroller.VerticalOffset;

            // An empty grid still syncs the field row and statistics row to the clicked column.
            int rows = dataGrid.Items.Count;
            if (rows == 0)
            {
                ClearColumnHighlight();
                SelectFieldRowForColumn(columnName);
                SelectStatisticsRowForColumn(columnName);
                return;
            }

            int limit = Math.Min(rows, ColumnSelectionCap);
            ClearColumnHighlight();
            // Cells are added under bulkSelecting, and the statistics, field row and statistics
            // row are updated once afterwards. The cells are taken in view order, so after sorting
            // the first N cells are the first N rows shown.
            bulkSelecting = true;
            try
            {
                dataGrid.SelectedCells.Clear();
                for (int index = 0; index < limit; index++)
                {
                    dataGrid.SelectedCells.Add(new DataGridCellInfo(dataGrid.Items[index], gridColumn));
                }
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not select every cell of the column.");
            }
            finally
            {
                bulkSelecting = false;
            }

            if (scroller != null)
            {
                scroller.ScrollToHorizontalOffset(horizontal);
                scroller.ScrollToVerticalOffset(vertical);
            }

            UpdateSelectionStatistics();
            SelectFieldRowForColumn(columnName);
            SelectStatisticsRowForColumn(columnName);

            string label = GridAnalytics.DisplayName(displayed.Columns[columnName]);
            status.Text = limit < rows
                ? LocalizationManager.Format(
                    "Selected the first {0} of {1} cells in column {2}.",
                    limit, rows, label)
                : LocalizationManager.Format(
                    "Selected all {0} cells of column {1}.",
                    rows, label);
        }

        /// <summary>
        /// Breadth-first search of the visual tree for the nearest ScrollViewer, which for a
        /// DataGrid is its own; null when none is realized yet.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject node)
        {
            if (node == null)
            {
                return null;
            }

            var queue = new Queue<DependencyObject>();
            queue.Enqueue(node);
            while (queue.Count > 0)
            {
                DependencyObject item = queue.Dequeue();
                ScrollViewer viewer = item as ScrollViewer;
                if (viewer != null)
                {
                    return viewer;
                }

                int children = VisualTreeHelper.GetChildrenCount(item);
                for (int index = 0; index < children; index++)
                {
                    queue.Enqueue(VisualTreeHelper.GetChild(item, index));
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up at most 12 parents from the clicked element to find the header it belongs to.
        /// </summary>
        private static DataGridColumnHeader FindColumnHeader(DependencyObject node)
        {
            for (int guard = 0; node != null && guard < 12; guard++, node = node is Visual || node is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                DataGridColumnHeader header = node as DataGridColumnHeader;
                if (header != null)
                {
                    return header;
                }
            }

            return null;
        }

        /// <summary>
        /// True when the click landed on the column-edge resizer; a resize drag
        /// must not also select the column.
        /// </summary>
        private static bool IsInsideHeaderGripper(DependencyObject node)
        {
            // The default DataGridColumnHeader template names its resize thumbs
            // PART_LeftHeaderGripper and PART_RightHeaderGripper, hence the suffix test. The walk
            // is limited to 8 levels.
            for (int guard = 0; node != null && guard < 8; guard++, node = node is Visual || node is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                Thumb thumb = node as Thumb;
                if (thumb != null && thumb.Name != null && thumb.Name.EndsWith("HeaderGripper", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// ShowNull is a plain property, so bindings are not told of the change; Items.Refresh
        /// regenerates the rows, which re-runs every converter with the new setting.
        /// </summary>
        private void OnShowNullChanged()
        {
            bool show = showNull.IsChecked.GetValueOrDefault();
            if (cellText.ShowNull == show)
            {
                return;
            }

            cellText.ShowNull = show;
            try
            {
                dataGrid.Items.Refresh();
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not refresh the cells after switching NULL display.");
            }

            status.Text = show
                ? T("Empty cells show NULL.")
                : T("Empty cells are left blank.");
        }

        /// <summary>
        /// Walks at most 6 visual parents, enough to get from the checkbox's inner parts to the
        /// CheckBox itself.
        /// </summary>
        private static bool IsInsideCheckBox(DependencyObject node)
        {
            for (int guard = 0; node != null && guard < 6; guard++, node = VisualTreeHelper.GetParent(node))
            {
                if (node is CheckBox)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One-line description of an insight for the details area below the grid.
        /// </summary>
        private static string FormatInsight(GridColumnInsight insight)
        {
            if (insight == null)
            {
                return string.Empty;
            }

            return LocalizationManager.Format(
                "{0}  ({1})   non-null {2}   empty {3} ({4})   distinct {5}   longest {6}   sum {7}   average {8}   min {9}   max {10}",
                insight.Name,
                insight.DataType,
                insight.NonNull,
                insight.NullCount,
                insight.NullPercentText,
                insight.Distinct,
                insight.MaxLength,
                insight.Sum,
                insight.Average,
                insight.Minimum,
                insight.Maximum);
        }

        /// <summary>
        /// Shared look for both grids: faint horizontal lines, semibold headers, padded cells
        /// without the focus rectangle, and fixed colours for selected cells.
        /// </summary>
        private static void ApplyGridLook(DataGrid grid)
        {
            grid.HorizontalGridLinesBrush = new SolidColorBrush(Color.FromArgb(28, 0, 0, 0));
            grid.BorderThickness = new Thickness(0, 1, 0, 0);
            grid.BorderBrush = new SolidColorBrush(Color.FromArgb(28, 0, 0, 0));

            var headerStyle = new Style(typeof(DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 0, 8, 0)));
            headerStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
            headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(40, 0, 0, 0))));
            grid.ColumnHeaderStyle = headerStyle;

            var cellStyle = new Style(typeof(DataGridCell));
            cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 0, 8, 0)));
            cellStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            cellStyle.Setters.Add(new Setter(Control.FocusVisualStyleProperty, null));

            var selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(223, 235, 250))));
            selected.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(20, 28, 40))));
            cellStyle.Triggers.Add(selected);

            grid.CellStyle = cellStyle;
        }

        /// <summary>
        /// Gives a decimal for numeric CLR values and for text that parses as a number in the
        /// current culture. Booleans are excluded, although Convert.ToDecimal would give 1 or 0. A
        /// numeric value outside decimal's range, such as the double 1e30, makes the conversion
        /// throw and returns false. Example: "1,234.50" in an en-US culture gives 1234.50. Callers
        /// pass only non-null values.
        /// </summary>
        private static bool TryNumber(object value, string text, out decimal number)
        {
            number = 0;
            if (value is bool)
            {
                return false;
            }

            if (IsNumericType(value.GetType()))
            {
                try
                {
                    number = Convert.ToDecimal(value, CultureInfo.CurrentCulture);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out number);
        }

        /// <summary>
        /// Copies the whole-table statistics, or the names-only scaffold while the background
        /// analysis is still running, never the selection figures.
        /// </summary>
        private void CopyStatistics()
        {
            if (analytics == null)
            {
                return;
            }

            Clipboard.SetText(GridAnalytics.ToText(analytics, true));
            status.Text = T("Statistics copied to the clipboard.");
        }

        /// <summary>
        /// Sizes each column to the text it actually contains, using the grid's
        /// own typeface, with a cap so one long value cannot swallow the view. A
        /// result set does not need the user to drag every column by hand.
        /// </summary>
        private void AutoFitColumns()
        {
            // Widths are measured with the grid's own typeface at the current DPI; headers use the
            // semibold weight they are shown in.
            if (displayed == null || dataGrid.Columns.Count == 0)
            {
                status.Text = T("Run a query first; there is no result set to fit.");
                return;
            }

            double scale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            Typeface cellTypeface = new Typeface(
                dataGrid.FontFamily,
                dataGrid.FontStyle,
                dataGrid.FontWeight,
                dataGrid.FontStretch);
            Typeface headerTypeface = new Typeface(
                dataGrid.FontFamily,
                dataGrid.FontStyle,
                FontWeights.SemiBold,
                dataGrid.FontStretch);
            double fontSize = dataGrid.FontSize > 0 ? dataGrid.FontSize : 12.0;
            // Samples the first 200 rows of the table in source order, not view order.
            int sampled = Math.Min(AutoFitSampleRows, displayed.Rows.Count);

            foreach (DataGridColumn column in dataGrid.Columns)
            {
                string path = Convert.ToString(column.SortMemberPath);
                if (string.IsNullOrEmpty(path) || !displayed.Columns.Contains(path))
                {
                    continue;
                }

                DataColumn dataColumn = displayed.Columns[path];
                // The longest text is chosen by character count, and only that one text is
                // measured.
                string longest = string.Empty;
                for (int rowIndex = 0; rowIndex < sampled; rowIndex++)
                {
                    object value = displayed.Rows[rowIndex][dataColumn];
                    if (value == null || value == DBNull.Value)
                    {
                        continue;
                    }

                    string text = ReadableCellText(Convert.ToString(value, CultureInfo.CurrentCulture));
                    if (text.Length > longest.Length)
                    {
                        longest = text;
                    }
                }

                double width = MeasureText(longest, cellTypeface, fontSize, scale);
                double header = MeasureText(
                    GridAnalytics.DisplayName(dataColumn),
                    headerTypeface,
                    fontSize,
                    scale);
                // Adds 22 pixels for cell padding, then clamps and rounds. Example: a 150-pixel
                // value and an 80-pixel header give 172; a 400-pixel value is capped at 320.
                width = Math.Max(width, header) + 22;

                column.Width = new DataGridLength(
                    Math.Round(Math.Max(MinimumAutoFitWidth, Math.Min(MaximumAutoFitWidth, width))));
            }

            status.Text = LocalizationManager.Format(
                "Column widths fitted to the content ({0}-{1} px).",
                MinimumAutoFitWidth.ToString("0", CultureInfo.CurrentCulture),
                MaximumAutoFitWidth.ToString("0", CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Replaces line breaks and tabs with spaces before measuring, because a cell shows a
        /// single line.
        /// </summary>
        private static string ReadableCellText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // A value with line breaks is far wider than its flattened sample, and
            // DataGrid only shows a single line per cell, so cap the measured
            // length instead of reporting a width that is never needed.
            string flat = value.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            // Example: a 500-character value is measured as its first 200 characters.
            return flat.Length > AutoFitSampleRows ? flat.Substring(0, AutoFitSampleRows) : flat;
        }

        /// <summary>
        /// Exact width from FormattedText; if measuring throws, 0.62 of the font size per character
        /// is used instead. Example: 10 characters at 12 points give 74.4.
        /// </summary>
        private static double MeasureText(
            string text,
            Typeface typeface,
            double fontSize,
            double pixelsPerDip)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            try
            {
                var formatted = new FormattedText(
                    text,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    Brushes.Black,
                    pixelsPerDip);
                return formatted.WidthIncludingTrailingWhitespace;
            }
            catch (Exception)
            {
                return text.Length * fontSize * 0.62;
            }
        }

        /// <summary>
        /// Writes every row and column of the displayed table in source order, ignoring hidden
        /// columns, sort order and search. Headers use display names, NULL becomes an empty field,
        /// values use current-culture text and the file is UTF-8 with a byte-order mark.
        /// </summary>
        private void ExportCsv()
        {
            if (displayed == null)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = T("Export results to CSV"),
                Filter = "CSV (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = "results-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv",
                AddExtension = true
            };
            // ShowDialog returns a nullable bool; only an explicit true means a file was chosen.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var builder = new StringBuilder();
            builder.AppendLine(string.Join(",", displayed.Columns.Cast<DataColumn>().Select(column => Csv(GridAnalytics.DisplayName(column)))));
            foreach (DataRow row in displayed.Rows)
            {
                builder.AppendLine(string.Join(",", row.ItemArray.Select(value => value == null || value == DBNull.Value ? string.Empty : Csv(Convert.ToString(value, CultureInfo.CurrentCulture)))));
            }

            File.WriteAllText(dialog.FileName, builder.ToString(), new UTF8Encoding(true));
            status.Text = LocalizationManager.Format(
                "Exported {0} row(s) to {1}.",
                displayed.Rows.Count,
                dialog.FileName);
        }

        /// <summary>
        /// Writes a JSON array with one object per row, keyed by display name. NULL becomes null,
        /// booleans true/false and numeric types invariant-culture numbers; everything else is a
        /// current-culture string. All rows and columns are written, whatever is hidden or sorted.
        /// </summary>
        private void ExportJson()
        {
            if (displayed == null)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = T("Export results to JSON"),
                Filter = "JSON (*.json)|*.json|All files (*.*)|*.*",
                FileName = "results-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json",
                AddExtension = true
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var names = displayed.Columns.Cast<DataColumn>().Select(GridAnalytics.DisplayName).ToList();
            var builder = new StringBuilder();
            builder.AppendLine("[");
            for (int rowIndex = 0; rowIndex < displayed.Rows.Count; rowIndex++)
            {
                DataRow row = displayed.Rows[rowIndex];
                builder.Append("  {");
                for (int ordinal = 0; ordinal < names.Count; ordinal++)
                {
                    if (ordinal > 0)
                    {
                        builder.Append(", ");
                    }

                    builder.Append(Json(names[ordinal])).Append(": ");
                    object value = row[ordinal];
                    if (value == null || value == DBNull.Value)
                    {
                        builder.Append("null");
                    }
                    else if (value is bool)
                    {
                        builder.Append((bool)value ? "true" : "false");
                    }
                    else if (IsNumericType(value.GetType()))
                    {
                        builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        builder.Append(Json(Convert.ToString(value, CultureInfo.CurrentCulture)));
                    }
                }

                builder.Append("}");
                // A comma follows every object except the last, so the array stays valid JSON.
                if (rowIndex < displayed.Rows.Count - 1)
                {
                    builder.Append(',');
                }

                builder.AppendLine();
            }
            builder.AppendLine("]");

            File.WriteAllText(dialog.FileName, builder.ToString(), new UTF8Encoding(true));
            status.Text = LocalizationManager.Format(
                "Exported {0} row(s) to {1}.",
                displayed.Rows.Count,
                dialog.FileName);
        }

        /// <summary>
        /// Asks for the target table name first, defaulting to dbo.Table, builds one INSERT per row
        /// with bracketed display names and then asks where to save. Cancelling either prompt
        /// writes nothing. The table name is inserted as typed, trimmed of outer whitespace.
        /// </summary>
        private void ExportInsert()
        {
            if (displayed == null)
            {
                return;
            }

            string table = TextPromptWindow.Ask(
                this,
                T("Export INSERT script"),
                T("Table name"),
                "dbo.Table");
            if (string.IsNullOrWhiteSpace(table))
            {
                return;
            }

            var builder = new StringBuilder();
            var columns = displayed.Columns.Cast<DataColumn>().Select(column => "[" + GridAnalytics.DisplayName(column).Replace("]", "]]") + "]").ToList();
            foreach (DataRow row in displayed.Rows)
            {
                var literals = new List<string>();
                for (int ordinal = 0; ordinal < columns.Count; ordinal++)
                {
                    object value = row[ordinal];
                    literals.Add(SqlLiteral(value));
                }

                builder.Append("INSERT INTO ").Append(table.Trim()).Append(" (").Append(string.Join(", ", columns)).Append(") VALUES (").Append(string.Join(", ", literals)).AppendLine(");");
            }

            var dialog = new SaveFileDialog
            {
                Title = T("Export results to an INSERT script"),
                Filter = "SQL (*.sql)|*.sql|All files (*.*)|*.*",
                FileName = "insert-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".sql",
                AddExtension = true
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            File.WriteAllText(dialog.FileName, builder.ToString(), new UTF8Encoding(true));
            status.Text = LocalizationManager.Format(
                "Exported {0} row(s) to {1}.",
                displayed.Rows.Count,
                dialog.FileName);
        }

        /// <summary>
        /// T-SQL literal for a value: NULL, 1/0 for booleans, invariant-culture text for numeric
        /// types, otherwise an N'...' Unicode string with single quotes doubled. Example: O'Brien
        /// becomes N'O''Brien'. Dates and other types go through their current-culture text as
        /// strings.
        /// </summary>
        private static string SqlLiteral(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return "NULL";
            }

            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }

            if (IsNumericType(value.GetType()))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            string text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
            return "N'" + text.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Built-in integral and floating types plus decimal; bool, char and string are not numeric
        /// here.
        /// </summary>
        private static bool IsNumericType(Type type)
        {
            return type == typeof(byte)
                || type == typeof(sbyte)
                || type == typeof(short)
                || type == typeof(ushort)
                || type == typeof(int)
                || type == typeof(uint)
                || type == typeof(long)
                || type == typeof(ulong)
                || type == typeof(float)
                || type == typeof(double)
                || type == typeof(decimal);
        }

        private static string Json(string value)
        {
            var builder = new StringBuilder("\"");
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    default:
                        if (c < 0x20)
                        {
                            builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }

            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, quote or line break, doubling inner
        /// quotes. Example: He said "hi", ok becomes "He said ""hi"", ok".
        /// </summary>
        private static string Csv(string value)
        {
            string text = value ?? string.Empty;
            if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return text;
            }

            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Applies one operator to a cell's current-culture text, with NULL treated as empty text,
        /// so Not equals matches NULL cells. String operators ignore case. Greater than and Less
        /// than go through Compare, and an unknown key behaves like Contains.
        /// </summary>
        private static bool Matches(object value, string opKey, string operand)
        {
            string text = value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
            switch (opKey)
            {
                case "Equals":
                    return string.Equals(text, operand, StringComparison.OrdinalIgnoreCase);
                case "Not equals":
                    return !string.Equals(text, operand, StringComparison.OrdinalIgnoreCase);
                case "Starts with":
                    return text.StartsWith(operand, StringComparison.OrdinalIgnoreCase);
                case "Ends with":
                    return text.EndsWith(operand, StringComparison.OrdinalIgnoreCase);
                case "Greater than":
                    return Compare(value, text, operand) > 0;
                case "Less than":
                    return Compare(value, text, operand) < 0;
                case "Contains":
                default:
                    return text.IndexOf(operand, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Compares as dates when the cell is a DateTime and the operand parses as one, as numbers
        /// when both texts parse as decimals, and otherwise as case-insensitive text. Example: "9"
        /// against "10" is numeric and smaller, while "b" against "a" is text and greater.
        /// </summary>
        private static int Compare(object value, string text, string operand)
        {
            DateTime dateValue;
            if (value is DateTime && DateTime.TryParse(operand, CultureInfo.CurrentCulture, DateTimeStyles.None, out dateValue))
            {
                return ((DateTime)value).CompareTo(dateValue);
            }

            decimal left;
            decimal right;
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out left)
                && decimal.TryParse(operand, NumberStyles.Any, CultureInfo.CurrentCulture, out right))
            {
                return left.CompareTo(right);
            }

            return string.Compare(text, operand, StringComparison.OrdinalIgnoreCase);
        }

        internal bool TryHandleDeleteKey(bool back)
        {
            // The explorer is hosted in an ElementHost, which has no WPF Window to ask.
            if (!IsKeyboardFocusWithin)
            {
                // With focus outside this control the key is left to the host.
                return false;
            }

            // When focus is in this control but not in one of its text boxes, the key is still
            // reported as handled (true) and nothing is deleted.
            TextBox textBox = Keyboard.FocusedElement as TextBox;
            if (textBox == null || !IsAncestorOf(textBox))
            {
                return true;
            }

            try
            {
                // A selection is deleted as a whole; otherwise one character before the caret
                // (Backspace) or after it (Delete) is removed. Example: caret at 3 with back
                // removes the character at index 2. At either end of the text nothing changes, but
                // the key still counts as handled.
                if (textBox.SelectionLength > 0)
                {
                    textBox.SelectedText = string.Empty;
                    return true;
                }

                int caret = textBox.CaretIndex;
                if (back)
                {
                    if (caret <= 0)
                    {
                        return true;
                    }
                    textBox.Select(caret - 1, 1);
                }
                else
                {
                    if (caret >= textBox.Text.Length)
                    {
                        return true;
                    }
                    textBox.Select(caret, 1);
                }

                textBox.SelectedText = string.Empty;
                return true;
            }
            catch (Exception)
            {
                // A failure reports the key as unhandled so the host can process it.
                return false;
            }
        }

        /// <summary>
        /// Cancels the running analysis and drops the grids' data and the statistics cache; errors
        /// on close are ignored.
        /// </summary>
        public void Dispose()
        {
            try
            {
                CancelAnalysis();
                dataGrid.ItemsSource = null;
                statsGrid.ItemsSource = null;
                statsView = null;
                statsCache.Clear();
                statsCacheOrder.Clear();
            }
            catch (Exception)
            {
                // Best effort on close.
            }
        }

        /// <summary>
        /// The yellow match highlight. The match state lives here and is read by a
        /// one-way binding per cell; a cell that is not a match costs one converter
        /// call.
        /// </summary>
        private Brush MatchCellBackground(object item, object parameter)
        {
            // With no search active every cell returns at once, so unmatched grids pay one
            // dictionary count check per cell.
            if (matchedCells.Count == 0)
            {
                return Brushes.Transparent;
            }

            DataRowView view = item as DataRowView;
            if (view == null)
            {
                return Brushes.Transparent;
            }

            int ordinal;
            // The parameter is the boxed column ordinal set in BuildDataColumns; it is read
            // through its invariant text.
            if (!int.TryParse(Convert.ToString(parameter, CultureInfo.InvariantCulture), out ordinal))
            {
                return Brushes.Transparent;
            }

            HashSet<int> cells;
            if (!matchedCells.TryGetValue(view.Row, out cells) || !cells.Contains(ordinal))
            {
                return Brushes.Transparent;
            }

            // The row is found by its DataRow reference, so the highlight stays on the right cell
            // after sorting.
            return MatchCellBrush;
        }

        /// <summary>
        /// Semi-transparent yellow (alpha 150) so selection and text stay visible under the
        /// highlight.
        /// </summary>
        private static readonly Brush MatchCellBrush = new SolidColorBrush(Color.FromArgb(150, 255, 214, 0));

        /// <summary>
        /// One navigable match: the source row and the ordinal of the cell.
        /// </summary>
        private sealed class MatchHit
        {
            public DataRow Row;
            public int Ordinal;
        }

        /// <summary>
        /// Lets a cell's Background binding call into the owning control, where the match state
        /// lives; the binding is display-only, so ConvertBack does nothing.
        /// </summary>
        private sealed class CellMatchConverter : IValueConverter
        {
            private readonly GridAnalyticsControl owner;

            public CellMatchConverter(GridAnalyticsControl owner)
            {
                this.owner = owner;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return owner.MatchCellBackground(value, parameter);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }

        /// <summary>
        /// One sort level: the raw column name and its direction.
        /// </summary>
        private sealed class SortKey
        {
            public string Column;
            public bool Descending;
        }

        /// <summary>
        /// Cell text, font style and brush, without mutating the shared DataTable.
        /// NULL cells are shown in italic grey, as "NULL" or blank.
        /// </summary>
        private sealed class CellTextConverter : IValueConverter
        {
            /// <summary>
            /// Whether a NULL cell shows "NULL" or stays blank; OnShowNullChanged flips it and
            /// refreshes the rows.
            /// </summary>
            public bool ShowNull { get; set; } = true;

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                bool isNull = value == null || value == DBNull.Value;
                // The converter parameter picks the output: no parameter gives the text, "style"
                // the italic or normal font style and "brush" grey for NULL or the normal text
                // brush; any other parameter gives null.
                string what = parameter == null ? "text" : System.Convert.ToString(parameter);
                if (what == "text")
                {
                    return isNull
                        ? (ShowNull ? "NULL" : string.Empty)
                        : System.Convert.ToString(value, culture);
                }
                else if (what == "style")
                {
                    return isNull ? FontStyles.Italic : FontStyles.Normal;
                }
                else if (what == "brush")
                {
                    return isNull ? Brushes.Gray : SystemColors.ControlTextBrush;
                }

                return null;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }
    }
}
