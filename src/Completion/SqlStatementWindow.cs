using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MSSQLTool.Model;

namespace MSSQLTool.Completion
{
    /// <summary>
    /// The statement around a caret, as completion reads it: a statement ends at a semicolon
    /// outside parentheses, at a GO line, or where a statement keyword opens a line after a blank
    /// line without continuing the statement before it (ORDER BY, UNION ALL, END TRY continue it).
    /// </summary>
    internal sealed class SqlStatementWindow
    {
        private static readonly string[] StarterWords =
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "WITH", "DECLARE", "SET", "EXEC", "EXECUTE",
            "CREATE", "ALTER", "DROP", "TRUNCATE", "IF", "WHILE", "BEGIN", "PRINT", "RETURN", "USE",
            "GRANT", "REVOKE", "DENY", "THROW", "RAISERROR", "COMMIT", "ROLLBACK", "SAVE", "WAITFOR",
            "OPEN", "FETCH", "CLOSE", "DEALLOCATE", "BACKUP", "RESTORE", "DBCC", "BULK", "GOTO", "BREAK",
            "CONTINUE", "KILL", "CHECKPOINT", "RECONFIGURE", "ENABLE", "DISABLE"
        };

        /// <summary>
        /// Words that carry on whatever statement is being written.
        /// </summary>
        private static readonly string[] ContinuationWords =
        {
            "FROM", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "EXCEPT", "INTERSECT", "OPTION", "FOR",
            "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "ON", "AND", "OR", "OUTPUT",
            "VALUES", "WHEN", "THEN", "ELSE", "END", "COLLATE", "OFFSET", "FETCH"
        };

        /// <summary>
        /// Statements that the body of a CTE (WITH …) or an INSERT goes on with.
        /// </summary>
        private static readonly string[] CteBodyWords = { "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE" };
        private static readonly string[] InsertSourceWords = { "SELECT", "EXEC", "EXECUTE", "WITH", "VALUES", "DEFAULT" };

        /// <summary>
        /// A line ending in one of these leaves the statement open for the next line.
        /// </summary>
        private static readonly HashSet<string> OpenEndings = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ",", "(", "=", "+", "-", "*", "/", "%", "<", ">", "<=", ">=", "<>", "!=",
            "UNION", "ALL", "EXCEPT", "INTERSECT", "AS", "AND", "OR", "NOT", "ON", "SELECT", "FROM",
            "WHERE", "JOIN", "BY", "SET", "INTO", "VALUES", "THEN", "ELSE", "WHEN", "IN", "EXISTS",
            "DISTINCT", "TOP", "RETURN", "INSERT", "UPDATE", "DELETE", "MERGE", "USING"
        };

        private SqlStatementWindow()
        {
        }

        /// <summary>Statement-starting keywords.</summary>
        public static IEnumerable<string> Starters
        {
            get { return StarterWords; }
        }

        /// <summary>Offset of the statement's first character (leading whitespace skipped).</summary>
        public int Start { get; private set; }

        /// <summary>Offset just past the statement: its semicolon, or its last non-blank character.</summary>
        public int End { get; private set; }

        /// <summary>Offset where the GO batch holding the statement starts (leading whitespace skipped).</summary>
        public int BatchStart { get; private set; }

        public string BeforeCaret { get; private set; }

        /// <summary>Zero-based column of the caret in its line of the document.</summary>
        public int CaretColumn { get; private set; }

        public string AfterCaret { get; private set; }

        /// <summary>
        /// Null for null text. The caret is clamped into the text; a token that reaches the caret
        /// belongs to the statement in front of it, so "SELECT 1;|" opens a new, empty statement.
        /// </summary>
        public static SqlStatementWindow Find(string text, int caretOffset)
        {
            if (text == null) return null;
            int caret = Math.Max(0, Math.Min(caretOffset, text.Length));
            List<SqlToken> tokens = SqlDocumentModel.Get(text).Tokens;

            int batchStart = 0;
            int start = 0;
            int depth = 0;
            string leading = null;
            int index = 0;
            for (; index < tokens.Count && tokens[index].Start < caret; index++)
            {
                SqlToken token = tokens[index];
                if (token.IsComment) continue;
                if (token.End > caret)
                {
                    // The word the caret is in belongs to the statement, whatever it spells.
                    if (leading == null) leading = token.Text;
                    index++;
                    break;
                }
                if (IsGoSeparator(text, token))
                {
                    batchStart = start = token.End;
                    depth = 0;
                    leading = null;
                    continue;
                }
                if (token.Text == ";" && depth == 0)
                {
                    start = token.End;
                    leading = null;
                    continue;
                }
                if (token.Text == "(") depth++;
                else if (token.Text == ")") depth = Math.Max(0, depth - 1);
                else if (leading != null && depth == 0 && OpensStatement(text, token, leading))
                {
                    start = token.Start;
                    leading = null;
                }
                if (leading == null) leading = token.Text;
            }

            int end = text.Length;
            for (; index < tokens.Count; index++)
            {
                SqlToken token = tokens[index];
                if (token.IsComment) continue;
                if (IsGoSeparator(text, token)) { end = token.Start; break; }
                if (token.Text == ";" && depth == 0) { end = token.End; break; }
                if (token.Text == "(") depth++;
                else if (token.Text == ")") depth = Math.Max(0, depth - 1);
                else if (leading != null && depth == 0 && OpensStatement(text, token, leading)) { end = token.Start; break; }
                if (leading == null) leading = token.Text;
            }

            while (start < caret && char.IsWhiteSpace(text[start])) start++;
            while (batchStart < start && char.IsWhiteSpace(text[batchStart])) batchStart++;
            while (end > caret && char.IsWhiteSpace(text[end - 1])) end--;
            int lineStart = caret > 0 ? text.LastIndexOf('\n', caret - 1) + 1 : 0;
            return new SqlStatementWindow
            {
                Start = start,
                End = end,
                BatchStart = Math.Min(batchStart, start),
                BeforeCaret = text.Substring(start, caret - start),
                CaretColumn = caret - lineStart,
                AfterCaret = text.Substring(caret, end - caret)
            };
        }

        /// <summary>
        /// True when word, at wordStart in text, carries on the statement whose first word is
        /// leadingWord rather than starting one. With exactWord false, word is a prefix still being
        /// typed and counts as continuing when any continuing keyword starts with it, so a popup is
        /// never taken over by a guess.
        /// </summary>
        public static bool IsContinuation(string leadingWord, string word, string text, int wordStart, bool exactWord)
        {
            if (string.IsNullOrEmpty(word)) return false;
            Func<string, bool> matches = keyword => exactWord
                ? string.Equals(keyword, word, StringComparison.OrdinalIgnoreCase)
                : keyword.StartsWith(word, StringComparison.OrdinalIgnoreCase);
            if (ContinuationWords.Any(matches)) return true;
            string leading = (leadingWord ?? string.Empty).ToUpperInvariant();
            if (leading == "WITH" && CteBodyWords.Any(matches)) return true;
            if (leading == "INSERT" && InsertSourceWords.Any(matches)) return true;
            // CREATE VIEW … AS, CREATE FUNCTION … RETURN: the body goes on with its query.
            if ((leading == "CREATE" || leading == "ALTER") && (matches("SELECT") || matches("WITH"))) return true;
            string previous = PreviousWord(text ?? string.Empty, Math.Min(wordStart, (text ?? string.Empty).Length));
            return previous != null && OpenEndings.Contains(previous);
        }

        /// <summary>
        /// A starter keyword first on its line, after a blank line, that does not continue the
        /// statement.
        /// </summary>
        private static bool OpensStatement(string text, SqlToken token, string leading)
        {
            if (!token.IsWordLike || !StarterWords.Contains(token.Text, StringComparer.OrdinalIgnoreCase)) return false;
            int lineStart = token.Start;
            while (lineStart > 0 && (text[lineStart - 1] == ' ' || text[lineStart - 1] == '\t')) lineStart--;
            if (lineStart == 0 || text[lineStart - 1] != '\n') return false;
            int end = lineStart - 1;
            int start = end > 0 ? text.LastIndexOf('\n', end - 1) + 1 : 0;
            for (int i = start; i < end; i++)
                if (!char.IsWhiteSpace(text[i])) return false;
            return !IsContinuation(leading, token.Text, text, token.Start, true);
        }

        /// <summary>
        /// The last token written before offset, looked up line by line so only those lines are
        /// tokenized; comment-only and blank lines are passed over. Null at the start of the text.
        /// </summary>
        private static string PreviousWord(string text, int offset)
        {
            int lineEnd = offset;
            while (lineEnd > 0)
            {
                int lineStart = text.LastIndexOf('\n', lineEnd - 1) + 1;
                SqlToken last = SqlTokenizer.Tokenize(text.Substring(lineStart, lineEnd - lineStart)).LastOrDefault(t => !t.IsComment);
                if (last != null) return last.Text;
                lineEnd = lineStart > 0 ? lineStart - 1 : 0;
            }
            return null;
        }

        /// <summary>
        /// GO splits batches only when nothing but spaces or tabs stands before it on its line.
        /// </summary>
        private static bool IsGoSeparator(string text, SqlToken token)
        {
            if (!token.IsWordLike || !token.Is("GO")) return false;
            int i = token.Start - 1;
            while (i >= 0 && (text[i] == ' ' || text[i] == '\t')) i--;
            return i < 0 || text[i] == '\n' || text[i] == '\r';
        }
    }

    internal static class SqlTextContext
    {
        /// <summary>
        /// Replaces every character of comments and string literals with a space, keeping line
        /// breaks, so each offset, line and column of the result matches the original text.
        /// Quoted [names] stay as they are.
        /// </summary>
        public static string MaskCommentsAndStrings(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql ?? string.Empty;
            StringBuilder masked = null;
            foreach (SqlToken token in SqlTokenizer.Tokenize(sql))
            {
                if (token.Kind != SqlTokenKind.Comment && token.Kind != SqlTokenKind.String) continue;
                if (masked == null) masked = new StringBuilder(sql);
                for (int i = token.Start; i < token.End; i++)
                {
                    if (sql[i] != '\r' && sql[i] != '\n') masked[i] = ' ';
                }
            }
            return masked == null ? sql : masked.ToString();
        }
    }
}
