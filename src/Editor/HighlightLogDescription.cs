/*
 * Builds one log line that describes a related-symbol highlight: the caret, the word under it, how
 * many spans were found with a short excerpt of each, and the surrounding statement. Every text
 * piece goes through Snippet, which turns line breaks and tabs into spaces and cuts long pieces
 * with an ellipsis, so the result stays on one line.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace MSSQLTool.Editor
{
    internal static class HighlightLogDescription
    {
        internal static string DescribeHighlight(string text, int caret, IList<MSSQLTool.Completion.HighlightSpan> spans)
        {
            var count = spans == null ? 0 : spans.Count;
            var result = new StringBuilder();
            result.Append("related highlight caret=").Append(caret);
            result.Append(" token='").Append(TokenAt(text, caret)).Append('\'');
            result.Append(" related=").Append(count);
            if (count > 0)
            {
                result.Append(" [");
                // At most 12 spans are quoted, each cut to 32 characters; with 15 spans the list
                // ends with ", +3".
                var shown = Math.Min(count, 12);
                for (var i = 0; i < shown; i++)
                {
                    if (i > 0) result.Append(", ");
                    result.Append(Snippet(text, spans[i].Start, spans[i].Length, 32));
                }
                if (count > shown) result.Append(", +").Append(count - shown);
                result.Append(']');
            }
            result.Append(" statement='").Append(StatementContext(text, caret)).Append('\'');
            return result.ToString();
        }

        internal static string TokenAt(string text, int caret)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var start = Math.Min(Math.Max(caret, 0), text.Length);
            while (start > 0 && IsWordCharacter(text[start - 1])) start--;
            var end = start;
            while (end < text.Length && IsWordCharacter(text[end])) end++;
            return Snippet(text, start, end - start, 48);
        }

        /// <summary>
        /// Any failure while finding the statement gives an empty string, so this part of the
        /// logging cannot throw. The excerpt is capped at 160 characters.
        /// </summary>
        internal static string StatementContext(string text, int caret)
        {
            try
            {
                var statement = MSSQLTool.Completion.SqlStatementWindow.Find(text, caret);
                if (statement == null) return string.Empty;
                var length = Math.Min(Math.Max(statement.End - statement.Start, 0), 160);
                return Snippet(text, statement.Start, length, 160);
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Only red, green and blue are written; alpha is left out.
        /// </summary>
        internal static string ColorText(System.Windows.Media.Color color)
        {
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        private static bool IsWordCharacter(char value)
        {
            return char.IsLetterOrDigit(value) || value == '_' || value == '@' || value == '#' || value == '$';
        }

        private static string Snippet(string text, int start, int length, int limit)
        {
            if (string.IsNullOrEmpty(text) || start < 0 || length <= 0 || start >= text.Length) return string.Empty;
            var actual = Math.Min(length, text.Length - start);
            var value = text.Substring(start, actual).Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            if (limit > 0 && value.Length > limit) value = value.Substring(0, limit) + "…";
            return value;
        }
    }
}
