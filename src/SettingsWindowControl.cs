using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MSSQLTool.Completion;
using MSSQLTool.Editor;
using MSSQLTool.Rendering;

namespace MSSQLTool
{
    /// <summary>
    /// Content of the settings tool window: one tab per settings group. Each change is saved
    /// through SettingsManager at once and then handed to the running parts that read it.
    /// </summary>
    public sealed class SettingsWindowControl : UserControl, IDisposable
    {
        private const int ThumbnailWidth = 240;
        private readonly TextBlock status = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly ListBox usageList = new ListBox { DisplayMemberPath = "Summary", SelectionMode = SelectionMode.Extended, Height = 180 };
        private readonly TextBox runtimeLogText = ReadOnlyText();
        private readonly TextBox diagnosticsText = ReadOnlyText();
        private readonly ToolWindowThemeController themeController;

        public SettingsWindowControl()
        {
            var tabs = new TabControl();
            tabs.Items.Add(Tab("Code analysis", CreateAnalysisSection()));
            tabs.Items.Add(Tab("Query tabs", QueryTabSessionService.CreateRecoverySettings()));
            tabs.Items.Add(Tab("Editor background", CreateBackgroundSection()));
            tabs.Items.Add(Tab("Colours", CreateColorSection()));
            tabs.Items.Add(Tab("Completion", CreateCompletionSection()));
            tabs.Items.Add(Tab("Logging", CreateLoggingSection()));

            var root = new DockPanel { Margin = new Thickness(8) };
            // status is added first and docked to the bottom. tabs, added last, fill the remaining
            // space because the DockPanel's last child fills.
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);
            root.Children.Add(tabs);
            Content = root;
            SetResourceReference(BackgroundProperty, "ToolThemeBackgroundBrush");
            SetResourceReference(ForegroundProperty, "ToolThemeForegroundBrush");
            // Last, so the theme pass also localizes the finished tree.
            themeController = new ToolWindowThemeController(this, () => ToolWindowThemeResources.ApplySharedTheme(this));
            // The lists change while the window is hidden; showing it again reads them anew.
            IsVisibleChanged += (_, __) => { if (IsVisible) RefreshLists(); };
            // First fill. Later fills come from showing the window again and from the Refresh and
            // Clear buttons.
            RefreshLists();
        }

        public void Dispose()
        {
            themeController.Dispose();
        }

        /// <summary>
        /// Reads the group fresh, changes it and saves it; the status line says whether the save
        /// worked. A false result means nothing was saved, and the caller applies nothing.
        /// </summary>
        private bool Update<T>(Func<T> read, Action<T> change, Func<T, bool> save)
        {
            // read() returns SettingsManager's kept instance, so change edits that instance in
            // place before save writes the whole document.
            T settings = read();
            change(settings);
            bool saved = save(settings);
            status.Text = LocalizationManager.T(saved ? "Saved." : "The settings could not be saved.");
            return saved;
        }

        private UIElement CreateAnalysisSection()
        {
            var page = new StackPanel();
            page.Children.Add(Note("The code analysis rules have their own editor, the same page as Tools > Options > MSSQLTool > Code Analysis. It saves when closed with OK; open editors pick the rules up on their next analysis."));
            AddButton(page, "Code analysis rules...").Click += (_, __) =>
            {
                try
                {
                    // The dialog is modal and is disposed when it closes. Any exception goes to
                    // FeatureDiagnostics instead of escaping the click handler.
                    using (var dialog = new AnalysisRulesWindow())
                    {
                        dialog.ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    FeatureDiagnostics.Report("Code Analysis", "Editing analysis rules failed", ex);
                }
            };
            return page;
        }

        private UIElement CreateBackgroundSection()
        {
            SettingsManager.EditorBackgroundSettings current = SettingsManager.GetEditorBackgroundSettings();
            var page = new StackPanel();
            // Each change repaints every open SQL editor from the saved settings.
            Action<Action<SettingsManager.EditorBackgroundSettings>> update = change =>
            {
                if (Update(SettingsManager.GetEditorBackgroundSettings, change, SettingsManager.SaveEditorBackgroundSettings))
                    EditorBackground.RefreshAll();
            };

            AddCheck(page, "Show a picture behind the SQL editor", current.enabled, value => update(s => s.enabled = value));

            // 240 * 9 / 16 = 135 in integer arithmetic, which gives a 16:9 box for the thumbnail.
            var preview = new Image { Width = ThumbnailWidth, Height = ThumbnailWidth * 9 / 16, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 4) };
            var picture = new ComboBox { MinWidth = 320 };
            foreach (string name in EditorBackgroundRules.BuiltInImages)
                picture.Items.Add("builtin:" + name);
            // A custom file path is added as an item so that SelectedItem can hold it. Otherwise
            // the selection would stay empty.
            if (!string.IsNullOrWhiteSpace(current.image) && !picture.Items.Contains(current.image))
                picture.Items.Add(current.image);
            // The first selection and preview are set before SelectionChanged is attached, so
            // building the page saves nothing.
            picture.SelectedItem = current.image;
            preview.Source = EditorBackground.LoadThumbnail(current.image, ThumbnailWidth);
            Action<string> choose = value =>
            {
                // The image caches are keyed by path, so a file edited since it was last shown is
                // read again only after they are cleared.
                EditorBackground.ClearImageCache();
                preview.Source = EditorBackground.LoadThumbnail(value, ThumbnailWidth);
                // A null selection is stored as an empty image.
                update(s => s.image = value ?? string.Empty);
            };
            picture.SelectionChanged += (_, __) => choose(picture.SelectedItem as string);
            Button browse = new Button { Content = LocalizationManager.T("Browse..."), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0) };
            browse.Click += (_, __) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = LocalizationManager.T("Pictures") + "|*.jpg;*.jpeg;*.png;*.bmp;*.gif|" + LocalizationManager.T("All files") + "|*.*"
                };
                if (dialog.ShowDialog() != true) return;
                // Each browsed file is added once; picking the same file again reuses its item.
                if (!picture.Items.Contains(dialog.FileName)) picture.Items.Add(dialog.FileName);
                // Picking the file already selected raises no SelectionChanged, yet it may have
                // changed on disk.
                if (Equals(picture.SelectedItem, dialog.FileName)) choose(dialog.FileName);
                else picture.SelectedItem = dialog.FileName;
            };
            StackPanel pictureRow = AddRow(page, "Picture");
            pictureRow.Children.Add(picture);
            pictureRow.Children.Add(browse);
            page.Children.Add(preview);

            var fit = new ComboBox { MinWidth = 160 };
            foreach (string value in new[] { "UniformToFill", "Uniform", "Fill", "Tile" })
                fit.Items.Add(value);
            // NormalizeFit maps a stored value outside the four items to UniformToFill, so one
            // item is selected at start. The handler is attached afterwards, so this selection
            // saves nothing.
            fit.SelectedItem = SettingsManager.EditorBackgroundSettings.NormalizeFit(current.fit);
            fit.SelectionChanged += (_, __) => update(s => s.fit = (string)fit.SelectedItem);
            AddRow(page, "Fit").Children.Add(fit);

            // The slider shows transparency; the settings keep opacity, which never drops below 5%.
            var transparency = new Slider { Minimum = 0, Maximum = 95, TickFrequency = 5, IsSnapToTickEnabled = true, Width = 240, Value = EditorBackgroundRules.OpacityToTransparency(current.opacityPercent) };
            // Snapping to ticks keeps the value a multiple of 5 from 0 to 95, so the int cast
            // below loses nothing.
            var transparencyText = new TextBlock { Text = transparency.Value + " %", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Value is set in the initializer, before this handler is attached. Every tick step
            // saves at once, including each step of a drag.
            transparency.ValueChanged += (_, __) =>
            {
                transparencyText.Text = transparency.Value + " %";
                update(s => s.opacityPercent = EditorBackgroundRules.TransparencyToOpacity((int)transparency.Value));
            };
            StackPanel transparencyRow = AddRow(page, "Transparency");
            transparencyRow.Children.Add(transparency);
            transparencyRow.Children.Add(transparencyText);

            AddCheck(page, "Dim the picture on dark themes", current.dimOnDarkTheme, value => update(s => s.dimOnDarkTheme = value));
            AddCheck(page, "Draw the picture as a layer behind the editor", current.useBackdrop, value => update(s => s.useBackdrop = value));
            return page;
        }

        private UIElement CreateColorSection()
        {
            var page = new StackPanel();
            page.Children.Add(Note("An empty colour keeps the built-in one. Unticked: the built-in colour is used, or for the editor highlights the feature is off."));
            // GroupBy keeps the catalog order in which each group first appears, so headings
            // follow the catalog.
            foreach (IGrouping<string, ColorSettingDefinition> group in ColorSettingsCatalog.All.GroupBy(definition => definition.Group))
            {
                page.Children.Add(new TextBlock { Text = LocalizationManager.T(group.Key), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) });
                foreach (ColorSettingDefinition definition in group)
                    page.Children.Add(CreateColorRow(definition));
            }
            return page;
        }

        private UIElement CreateColorRow(ColorSettingDefinition definition)
        {
            SettingsManager.ColorSettingEntry stored = SettingsManager.GetColorSettings().Find(definition.Id);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            if (definition.Description.Length > 0) row.ToolTip = LocalizationManager.T(definition.Description);
            // With no stored entry, the tick starts from the catalog default and the colour text
            // is empty.
            var enabled = new CheckBox { Content = LocalizationManager.T(definition.Label), IsChecked = stored?.enabled ?? definition.DefaultEnabled, Width = 240, VerticalAlignment = VerticalAlignment.Center };
            // savedText mirrors what the file holds for this row. It is compared with the box so
            // that a focus change alone saves nothing.
            string savedText = stored?.color ?? string.Empty;
            var color = new TextBox { Text = savedText, Width = 90, VerticalAlignment = VerticalAlignment.Center };
            var swatch = new Border { Width = 36, Height = 18, Margin = new Thickness(6, 0, 6, 0), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray };
            Action showEffective = () =>
            {
                Color effective;
                // An effective colour that doesn't parse shows as a transparent swatch.
                swatch.Background = ColorSettingsCatalog.TryParseColor(ColorSettingsRuntime.EffectiveColorHex(definition.Id), out effective)
                    ? new SolidColorBrush(effective)
                    : Brushes.Transparent;
            };
            Action save = () =>
            {
                string normalized = ColorSettingsCatalog.NormalizeColor(color.Text);
                // savedText is set before the save, so the LostFocus that follows an Enter finds
                // nothing new to save. The normalized text is also written back into the box.
                color.Text = savedText = normalized;
                // The save tells open editors and the completion popup to re-read their colours.
                Update(SettingsManager.GetColorSettings,
                    data => data.entries[definition.Id] = new SettingsManager.ColorSettingEntry { enabled = enabled.IsChecked == true, color = normalized },
                    SettingsManager.SaveColorSettings);
                // The swatch is recomputed after each save attempt, because the effective colour
                // depends on the saved entry.
                showEffective();
            };
            enabled.Checked += (_, __) => save();
            enabled.Unchecked += (_, __) => save();
            // Leaving the box saves only what was typed since the last save.
            color.LostFocus += (_, __) => { if (color.Text != savedText) save(); };
            color.KeyDown += (_, e) => { if (e.Key == Key.Enter && color.Text != savedText) save(); };
            var pick = new Button { Content = "...", Padding = new Thickness(6, 0, 6, 0) };
            pick.Click += (_, __) =>
            {
                using (var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true })
                {
                    Color start;
                    if (ColorSettingsCatalog.TryParseColor(ColorSettingsRuntime.EffectiveColorHex(definition.Id), out start))
                        dialog.Color = System.Drawing.Color.FromArgb(start.R, start.G, start.B);
                    // Cancel leaves both the text and the settings unchanged.
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    color.Text = ColorSettingsCatalog.ToHex(Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
                    // Saved even when the picked colour equals the text already there.
                    save();
                }
            };
            showEffective();
            row.Children.Add(enabled);
            row.Children.Add(color);
            row.Children.Add(swatch);
            row.Children.Add(pick);
            return row;
        }

        private UIElement CreateCompletionSection()
        {
            SettingsManager.SqlCompletionSettings current = SettingsManager.GetSqlCompletionSettings();
            var page = new StackPanel();
            Action<Action<SettingsManager.SqlCompletionSettings>> update = change =>
                Update(SettingsManager.GetSqlCompletionSettings, change, SettingsManager.SaveSqlCompletionSettings);

            var commitKey = new ComboBox { MinWidth = 120 };
            commitKey.Items.Add("Tab");
            commitKey.Items.Add("Enter");
            // A stored key other than Tab or Enter is kept as an item so it stays selected.
            if (!commitKey.Items.Contains(current.completionCommitKey)) commitKey.Items.Add(current.completionCommitKey);
            commitKey.SelectedItem = current.completionCommitKey;
            commitKey.SelectionChanged += (_, __) => update(s => s.completionCommitKey = (string)commitKey.SelectedItem);
            AddRow(page, "Commit a suggestion with").Children.Add(commitKey);
            AddNumber(page, "Delay before the list opens (ms)", current.delayMilliseconds, value => update(s => s.delayMilliseconds = value));
            AddNumber(page, "Maximum items in the list", current.maximumItems, value => update(s => s.maximumItems = value));
            AddCheck(page, "Show object details", current.showObjectDetails, value => update(s => s.showObjectDetails = value));
            AddCheck(page, "Offer the column picker", current.enableColumnPicker, value => update(s => s.enableColumnPicker = value));
            AddCheck(page, "Rank recently used items first", current.preferRecentlyUsed, value => update(s => s.preferRecentlyUsed = value));
            AddCheck(page, "Trust the server certificate when reading object details", current.trustServerCertificate, value => update(s => s.trustServerCertificate = value));
            AddCheck(page, "Show the results panel when a results cell is clicked", current.resultsPanelAutoShow, value => update(s => s.resultsPanelAutoShow = value));

            page.Children.Add(new TextBlock { Text = LocalizationManager.T("Recently used items"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 4) });
            page.Children.Add(Note("Only names and counts are kept, never query text."));
            page.Children.Add(usageList);
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            AddButton(actions, "Remove selected").Click += (_, __) =>
            {
                // The selection is copied to a list before any removal. The list keeps showing
                // removed entries until RefreshLists reads a new snapshot.
                foreach (CompletionUsageEntry entry in usageList.SelectedItems.Cast<CompletionUsageEntry>().ToList())
                    CompletionUsageStore.Remove(entry.Scope, entry.Kind, entry.Display);
                RefreshLists();
            };
            AddButton(actions, "Clear all").Click += (_, __) =>
            {
                // Anything but Yes leaves the store untouched.
                if (LocalizedMessageBox.Show("Forget every recorded completion use?", "Settings", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                CompletionUsageStore.Clear();
                RefreshLists();
            };
            page.Children.Add(actions);
            return page;
        }

        private UIElement CreateLoggingSection()
        {
            SettingsManager.LoggingSettings logging = SettingsManager.GetLoggingSettings();
            var page = new StackPanel();
            page.Children.Add(Note("Modules that write to the log file:"));
            Action<Action<SettingsManager.LoggingSettings>> update = change =>
                Update(SettingsManager.GetLoggingSettings, change, SettingsManager.SaveLoggingSettings);
            AddCheck(page, "General", logging.logGeneral, value => update(s => s.logGeneral = value));
            AddCheck(page, "Completion", logging.logCompletion, value => update(s => s.logCompletion = value));
            AddCheck(page, "Query tabs", logging.logQueryTabs, value => update(s => s.logQueryTabs = value));
            AddCheck(page, "Query text history", logging.logQueryTextHistory, value => update(s => s.logQueryTextHistory = value));
            AddCheck(page, "Execution history", logging.logExecutionHistory, value => update(s => s.logExecutionHistory = value));
            AddCheck(page, "Metadata cache", logging.logMetadataCache, value => update(s => s.logMetadataCache = value));
            AddCheck(page, "Result grid", logging.logResultGrid, value => update(s => s.logResultGrid = value));
            AddCheck(page, "Query templates", logging.logQueryTemplates, value => update(s => s.logQueryTemplates = value));
            AddCheck(page, "Highlight", logging.logHighlight, value => update(s => s.logHighlight = value));

            // The test-mode switches live with the completion settings; RuntimeLog reads them at
            // start and takes them from here while running.
            SettingsManager.SqlCompletionSettings completion = SettingsManager.GetSqlCompletionSettings();
            page.Children.Add(new TextBlock { Text = LocalizationManager.T("Test mode"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 4) });
            Action<Action<SettingsManager.SqlCompletionSettings>, Action> updateTest = (change, apply) =>
            {
                // The runtime flag changes only when the save worked, so RuntimeLog matches the
                // file.
                if (Update(SettingsManager.GetSqlCompletionSettings, change, SettingsManager.SaveSqlCompletionSettings)) apply();
            };
            AddCheck(page, "Test mode: record a runtime log", completion.testMode, value => updateTest(s => s.testMode = value, () => RuntimeLog.Enabled = value));
            AddCheck(page, "Detailed autocomplete log (needs test mode)", completion.detailedCompletionLog, value => updateTest(s => s.detailedCompletionLog = value, () => RuntimeLog.Detailed = value));
            AddCheck(page, "Completion focus log", completion.completionFocusLog, value => updateTest(s => s.completionFocusLog = value, () => RuntimeLog.CompletionFocus = value));

            page.Children.Add(runtimeLogText);
            var logActions = new StackPanel { Orientation = Orientation.Horizontal };
            AddButton(logActions, "Refresh").Click += (_, __) => RefreshLists();
            AddButton(logActions, "Copy").Click += (_, __) =>
            {
                // Clipboard.SetText throws while another process holds the clipboard. The failure
                // is only logged at debug level.
                try { Clipboard.SetText(RuntimeLog.FormatAll()); }
                catch (Exception ex) { MSSQLToolPackage._logger?.Debug(ex, "Could not copy the runtime log."); }
            };
            AddButton(logActions, "Clear").Click += (_, __) => { RuntimeLog.Clear(); RefreshLists(); };
            page.Children.Add(logActions);

            page.Children.Add(new TextBlock { Text = LocalizationManager.T("Feature diagnostics"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 4) });
            page.Children.Add(diagnosticsText);
            AddButton(page, "Refresh").Click += (_, __) => RefreshLists();
            return page;
        }

        private void RefreshLists()
        {
            usageList.ItemsSource = CompletionUsageStore.Snapshot();
            runtimeLogText.Text = RuntimeLog.FormatAll();
            runtimeLogText.ScrollToEnd();
            // One line per diagnostic, in the order Snapshot returns them, with times shown in
            // local time. ": detail" is appended only when Detail isn't null.
            diagnosticsText.Text = string.Join(Environment.NewLine, FeatureDiagnostics.Snapshot().Select(item =>
                item.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " [" + item.Feature + "] " + item.Message
                + (item.Detail == null ? string.Empty : ": " + item.Detail)));
        }

        private static TabItem Tab(string header, UIElement content)
        {
            return new TabItem
            {
                Header = LocalizationManager.T(header),
                Content = new ScrollViewer { Content = content, Padding = new Thickness(10), VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };
        }

        private static TextBlock Note(string text)
        {
            return new TextBlock { Text = LocalizationManager.T(text), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        }

        private static TextBox ReadOnlyText()
        {
            return new TextBox
            {
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas"),
                Height = 160,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
        }

        private static StackPanel AddRow(Panel page, string label)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(new TextBlock { Text = LocalizationManager.T(label), Width = 220, VerticalAlignment = VerticalAlignment.Center });
            page.Children.Add(row);
            return row;
        }

        private static void AddCheck(Panel page, string text, bool value, Action<bool> changed)
        {
            var box = new CheckBox { Content = LocalizationManager.T(text), IsChecked = value, Margin = new Thickness(0, 3, 0, 3) };
            // IsChecked is set in the initializer before these handlers are attached, so creating
            // the box raises no change. Checked and Unchecked fire only on an actual flip.
            box.Checked += (_, __) => changed(true);
            box.Unchecked += (_, __) => changed(false);
            page.Children.Add(box);
        }

        /// <summary>A whole number of zero or more, taken when the box loses focus or on Enter.</summary>
        private static void AddNumber(Panel page, string label, int value, Action<int> changed)
        {
            var box = new TextBox { Text = value.ToString(), Width = 80 };
            Action commit = () =>
            {
                int parsed;
                // Text that isn't a whole number, or is negative, is rejected and the box shows
                // the last accepted value again. For example, with 100 accepted, "-5" or "abc"
                // shows 100 again, while " 250 " saves 250.
                if (int.TryParse(box.Text.Trim(), out parsed) && parsed >= 0)
                {
                    // value is the captured parameter, updated here so that committing the same
                    // number twice saves it once. There is no upper bound.
                    if (parsed != value) { value = parsed; changed(parsed); }
                }
                box.Text = value.ToString();
            };
            box.LostFocus += (_, __) => commit();
            // Enter commits without moving focus. The later LostFocus then finds the same number
            // and saves nothing.
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) commit(); };
            AddRow(page, label).Children.Add(box);
        }

        private static Button AddButton(Panel panel, string text)
        {
            var button = new Button { Content = LocalizationManager.T(text), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 6, 6, 0), HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(button);
            return button;
        }
    }
}
