using System;
using System.IO;

namespace MSSQLTool
{
    /// <summary>
    /// Folders where MSSQLTool keeps its data. Properties, because the data folder can be
    /// switched while SSMS runs; every path below follows Root.
    /// </summary>
    internal static class AppPaths
    {
        private static string root;

        public static string Root
        {
            get
            {
                return root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MSSQLTool");
            }
            set { root = string.IsNullOrWhiteSpace(value) ? null : value; }
        }

        public static string QueryHistoryFolder
        {
            get { return Path.Combine(Root, "QueryHistory"); }
        }

        public static string QueryTabsFolder
        {
            get { return Path.Combine(Root, "QueryTabs"); }
        }
    }
}
