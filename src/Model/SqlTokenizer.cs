using System;
using System.Collections.Generic;

namespace MSSQLTool.Model
{
    /// <summary>
    /// Splits T-SQL text into tokens. Whitespace is skipped; every other character belongs to a
    /// token, so an unterminated string, quoted name or comment runs to the end of the text.
    /// </summary>
    internal static class SqlTokenizer
    {
        /// <summary>
        /// The reserved keywords of T-SQL; any other word is an identifier.
        /// </summary>
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ADD", "ALL", "ALTER", "AND", "ANY", "AS", "ASC", "AUTHORIZATION", "BACKUP", "BEGIN", "BETWEEN",
            "BREAK", "BROWSE", "BULK", "BY", "CASCADE", "CASE", "CHECK", "CHECKPOINT", "CLOSE", "CLUSTERED",
            "COALESCE", "COLLATE", "COLUMN", "COMMIT", "COMPUTE", "CONSTRAINT", "CONTAINS", "CONTAINSTABLE",
            "CONTINUE", "CONVERT", "CREATE", "CROSS", "CURRENT", "CURRENT_DATE", "CURRENT_TIME",
            "CURRENT_TIMESTAMP", "CURRENT_USER", "CURSOR", "DATABASE", "DBCC", "DEALLOCATE", "DECLARE",
            "DEFAULT", "DELETE", "DENY", "DESC", "DISK", "DISTINCT", "DISTRIBUTED", "DOUBLE", "DROP", "DUMP",
            "ELSE", "END", "ERRLVL", "ESCAPE", "EXCEPT", "EXEC", "EXECUTE", "EXISTS", "EXIT", "EXTERNAL",
            "FETCH", "FILE", "FILLFACTOR", "FOR", "FOREIGN", "FREETEXT", "FREETEXTTABLE", "FROM", "FULL",
            "FUNCTION", "GOTO", "GRANT", "GROUP", "HAVING", "HOLDLOCK", "IDENTITY", "IDENTITY_INSERT",
            "IDENTITYCOL", "IF", "IN", "INDEX", "INNER", "INSERT", "INTERSECT", "INTO", "IS", "JOIN", "KEY",
            "KILL", "LEFT", "LIKE", "LINENO", "LOAD", "MERGE", "NATIONAL", "NOCHECK", "NONCLUSTERED", "NOT",
            "NULL", "NULLIF", "OF", "OFF", "OFFSETS", "ON", "OPEN", "OPENDATASOURCE", "OPENQUERY",
            "OPENROWSET", "OPENXML", "OPTION", "OR", "ORDER", "OUTER", "OVER", "PERCENT", "PIVOT", "PLAN",
            "PRECISION", "PRIMARY", "PRINT", "PROC", "PROCEDURE", "PUBLIC", "RAISERROR", "READ", "READTEXT",
            "RECONFIGURE", "REFERENCES", "REPLICATION", "RESTORE", "RESTRICT", "RETURN", "REVERT", "REVOKE",
            "RIGHT", "ROLLBACK", "ROWCOUNT", "ROWGUIDCOL", "RULE", "SAVE", "SCHEMA", "SECURITYAUDIT", "SELECT",
            "SEMANTICKEYPHRASETABLE", "SEMANTICSIMILARITYDETAILSTABLE", "SEMANTICSIMILARITYTABLE",
            "SESSION_USER", "SET", "SETUSER", "SHUTDOWN", "SOME", "STATISTICS", "SYSTEM_USER", "TABLE",
            "TABLESAMPLE", "TEXTSIZE", "THEN", "TO", "TOP", "TRAN", "TRANSACTION", "TRIGGER", "TRUNCATE",
            "TRY_CONVERT", "TSEQUAL", "UNION", "UNIQUE", "UNPIVOT", "UPDATE", "UPDATETEXT", "USE", "USER",
            "VALUES", "VARYING", "VIEW", "WAITFOR", "WHEN", "WHERE", "WHILE", "WITH", "WRITETEXT"
        };

        /// <summary>
        /// Two-character operators; any other operator character is an operator on its own.
        /// </summary>
        private static readonly HashSet<string> CompoundOperators = new HashSet<string>(StringComparer.Ordinal)
        {
            "<>", "!=", ">=", "<=", "!<", "!>", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "::"
        };

        private const string OperatorChars = "=<>!+-*/%&|^~:";

        public static List<SqlToken> Tokenize(string text)
        {
            var tokens = new List<SqlToken>();
            if (string.IsNullOrEmpty(text)) return tokens;
            int n = text.Length;
            int i = 0;
            while (i < n)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                char next = i + 1 < n ? text[i + 1] : '\0';
                int start = i;
                SqlTokenKind kind;
                if (c == '-' && next == '-')
                {
                    // A line comment ends before the line break.
                    kind = SqlTokenKind.Comment;
                    while (i < n && text[i] != '\r' && text[i] != '\n') i++;
                }
                else if (c == '/' && next == '*')
                {
                    // Block comments nest in T-SQL: "/* a /* b */ c */" is one comment.
                    kind = SqlTokenKind.Comment;
                    int depth = 0;
                    while (i < n)
                    {
                        if (text[i] == '/' && i + 1 < n && text[i + 1] == '*') { depth++; i += 2; }
                        else if (text[i] == '*' && i + 1 < n && text[i + 1] == '/') { i += 2; if (--depth == 0) break; }
                        else i++;
                    }
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && next == '\''))
                {
                    kind = SqlTokenKind.String;
                    i = QuotedEnd(text, c == '\'' ? i : i + 1, '\'');
                }
                else if (c == '[' || c == '"')
                {
                    kind = SqlTokenKind.Identifier;
                    i = QuotedEnd(text, i, c == '[' ? ']' : '"');
                }
                else if (IsDigit(c) || (c == '.' && IsDigit(next)))
                {
                    kind = SqlTokenKind.Number;
                    i = NumberEnd(text, i);
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#' || (c == '$' && char.IsLetter(next)))
                {
                    // Plain names, @variables, @@functions, #temp and ##global temp names, $action.
                    i++;
                    while (i < n && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '@' || text[i] == '#' || text[i] == '$')) i++;
                    kind = IsKeyword(text.Substring(start, i - start)) ? SqlTokenKind.Keyword : SqlTokenKind.Identifier;
                }
                else if (OperatorChars.IndexOf(c) >= 0)
                {
                    kind = SqlTokenKind.Operator;
                    i += i + 1 < n && CompoundOperators.Contains(text.Substring(i, 2)) ? 2 : 1;
                }
                else
                {
                    kind = SqlTokenKind.Punctuation;
                    i++;
                }
                tokens.Add(new SqlToken { Kind = kind, Start = start, Length = i - start, Text = text.Substring(start, i - start) });
            }
            return tokens;
        }

        /// <summary>
        /// Offset just past the quote closing the one at start; a doubled closing quote stands for
        /// itself ('it''s', [a]]b]). An unterminated quote runs to the end of the text.
        /// </summary>
        private static int QuotedEnd(string text, int start, char close)
        {
            for (int i = start + 1; i < text.Length; i++)
            {
                if (text[i] != close) continue;
                if (i + 1 < text.Length && text[i + 1] == close) { i++; continue; }
                return i + 1;
            }
            return text.Length;
        }

        /// <summary>
        /// Integers, decimals (1.5, .5, 1.), exponents (1e-3) and binary literals (0x1F).
        /// </summary>
        private static int NumberEnd(string text, int i)
        {
            int n = text.Length;
            if (text[i] == '0' && i + 1 < n && (text[i + 1] == 'x' || text[i + 1] == 'X'))
            {
                i += 2;
                while (i < n && Uri.IsHexDigit(text[i])) i++;
                return i;
            }
            while (i < n && IsDigit(text[i])) i++;
            if (i < n && text[i] == '.')
            {
                i++;
                while (i < n && IsDigit(text[i])) i++;
            }
            if (i < n && (text[i] == 'e' || text[i] == 'E'))
            {
                int exponent = i + 1;
                if (exponent < n && (text[exponent] == '+' || text[exponent] == '-')) exponent++;
                if (exponent < n && IsDigit(text[exponent]))
                {
                    i = exponent;
                    while (i < n && IsDigit(text[i])) i++;
                }
            }
            return i;
        }

        private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

        public static bool IsKeyword(string word)
        {
            return word != null && Keywords.Contains(word);
        }

        public static string Unquote(SqlToken token)
        {
            return token == null ? string.Empty : Unquote(token.Text);
        }

        /// <summary>
        /// Removes [bracket] or "double quote" quoting and undoes doubled closers, so "[a]]b]" gives
        /// "a]b". Other text, @variables and #temp names included, comes back unchanged.
        /// </summary>
        public static string Unquote(string identifier)
        {
            if (string.IsNullOrEmpty(identifier)) return string.Empty;
            char close = identifier[0] == '[' ? ']' : identifier[0] == '"' ? '"' : '\0';
            if (close == '\0') return identifier;
            int end = identifier.Length > 1 && identifier[identifier.Length - 1] == close ? identifier.Length - 1 : identifier.Length;
            return identifier.Substring(1, end - 1).Replace(new string(close, 2), close.ToString());
        }

        /// <summary>
        /// Index of the first token that ends after offset, so a token ending right at offset
        /// counts as before it; tokens.Count when there is none.
        /// </summary>
        public static int IndexAt(IList<SqlToken> tokens, int offset)
        {
            if (tokens == null) return 0;
            int lo = 0, hi = tokens.Count;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (tokens[mid].End <= offset) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// The token whose text holds offset; unless strict, a token ending right at offset (a
        /// caret just after a word) also counts. Null when the offset lies in whitespace.
        /// </summary>
        public static SqlToken TokenAt(IList<SqlToken> tokens, int offset, bool strict)
        {
            if (tokens == null || tokens.Count == 0) return null;
            int index = IndexAt(tokens, offset);
            if (index < tokens.Count && tokens[index].Start <= offset) return tokens[index];
            if (!strict && index > 0 && tokens[index - 1].End == offset) return tokens[index - 1];
            return null;
        }
    }
}
