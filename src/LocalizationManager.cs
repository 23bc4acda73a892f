using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MSSQLTool
{
    /// <summary>
    /// UI text in the shell's language. The English text is the key: T returns the translation that
    /// the project's tables hold for the current language, or the English text itself.
    /// </summary>
    internal static class LocalizationManager
    {
        private const string Chinese = "zh-CN";

        /// <summary>The shell's UI culture name; every Chinese culture maps to the one Chinese table.</summary>
        public static string CurrentLanguage
        {
            get
            {
                CultureInfo culture = CultureInfo.CurrentUICulture;
                return culture.TwoLetterISOLanguageName == "zh" ? Chinese : culture.Name;
            }
        }

        public static bool IsChinese
        {
            get { return CurrentLanguage == Chinese; }
        }

        public static string T(string englishText)
        {
            if (string.IsNullOrEmpty(englishText)) return englishText;
            string text;
            return QuickSearchLocalization.TryGet(CurrentLanguage, englishText, out text) ? text : englishText;
        }

        public static string Format(string englishFormat, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, T(englishFormat), args);
        }

        /// <summary>Translates the texts of a WPF tree: text blocks, contents, headers and tool tips.</summary>
        public static void Apply(FrameworkElement root)
        {
            if (root == null) return;
            Translate(root);
        }

        private static void Translate(DependencyObject element)
        {
            if (element is TextBlock block && block.Inlines.Count <= 1)
                block.Text = T(block.Text);
            if (element is ContentControl content && content.Content is string contentText)
                content.Content = T(contentText);
            if (element is HeaderedContentControl headered && headered.Header is string header)
                headered.Header = T(header);
            if (element is HeaderedItemsControl headeredItems && headeredItems.Header is string itemsHeader)
                headeredItems.Header = T(itemsHeader);
            if (element is FrameworkElement framework && framework.ToolTip is string tip)
                framework.ToolTip = T(tip);
            if (element is DataGrid grid)
            {
                foreach (DataGridColumn column in grid.Columns)
                {
                    if (column.Header is string columnHeader)
                        column.Header = T(columnHeader);
                }
            }

            foreach (object child in LogicalTreeHelper.GetChildren(element))
            {
                if (child is DependencyObject dependencyChild)
                    Translate(dependencyChild);
            }
        }
    }
}
