using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace MSSQLTool.Results
{
    /// <summary>The whole value of one results cell, read-only and selectable, for values too long for the grid.</summary>
    internal static class CellValueWindow
    {
        public static void Show(FrameworkElement owner, string columnName, string typeName, object value)
        {
            // NULL and binary values read as the results grid shows them.
            string text = value == null || value == DBNull.Value
                ? "NULL"
                : value is byte[] bytes
                    ? "0x" + string.Concat(bytes.Select(item => item.ToString("X2", CultureInfo.InvariantCulture)))
                    : Convert.ToString(value, CultureInfo.CurrentCulture);
            TextReportWindow.Show(owner, columnName + "  (" + typeName + ")", text);
        }
    }
}
