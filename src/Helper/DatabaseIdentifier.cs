using System;
using System.Collections.Generic;
using System.Text;

namespace MSSQLTool.Helper
{
    /// <summary>
    /// Name handling shared by the metadata lookups: SQL Server compares identifiers without regard
    /// to case under the default collations, and [bracketed] or "quoted" parts name the same object
    /// as their bare spelling.
    /// </summary>
    internal static class DatabaseIdentifier
    {
        /// <summary>
        /// Gives the lookup form of a one- to four-part name: each part unquoted, trimmed and
        /// lower-cased, the parts joined with dots. "[dbo].[Order Items]" and "DBO.order items"
        /// both give "dbo.order items". Dots inside brackets or quotes stay part of the name, and
        /// an empty part (db..t) stays empty. Null or blank text gives an empty string.
        /// </summary>
        public static string NormalizeSqlServer(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            List<string> parts = new List<string>();
            StringBuilder current = new StringBuilder();
            // '\0' means outside any quote; otherwise it holds the closing character.
            char quote = '\0';
            string text = name.Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        // A doubled closer stands for itself: [a]]b] is the name a]b.
                        if (i + 1 < text.Length && text[i + 1] == quote) { current.Append(c); i++; continue; }
                        quote = '\0';
                        continue;
                    }
                    current.Append(c);
                    continue;
                }
                if (c == '[') { quote = ']'; continue; }
                if (c == '"') { quote = '"'; continue; }
                if (c == '.')
                {
                    parts.Add(current.ToString().Trim());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            parts.Add(current.ToString().Trim());
            return string.Join(".", parts).ToLowerInvariant();
        }
    }
}
