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

        /// <summary>
        /// The name of the tables' language for the shell's UI culture: zh-TW for traditional Chinese,
        /// zh-CN for other Chinese, ja-JP, ko-KR, de-DE, fr-FR or es-ES by language, else the culture name.
        /// </summary>
        public static string CurrentLanguage
        {
            get
            {
                CultureInfo culture = CultureInfo.CurrentUICulture;
                switch (culture.TwoLetterISOLanguageName)
                {
                    case "zh":
                        return culture.Name == "zh-TW" || culture.Name == "zh-HK" || culture.Name == "zh-MO"
                            || culture.Name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) ? "zh-TW" : Chinese;
                    case "ja": return "ja-JP";
                    case "ko": return "ko-KR";
                    case "de": return "de-DE";
                    case "fr": return "fr-FR";
                    case "es": return "es-ES";
                    default: return culture.Name;
                }
            }
        }

        /// <summary>True for both Chinese tables, simplified and traditional.</summary>
        public static bool IsChinese
        {
            get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh"; }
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
