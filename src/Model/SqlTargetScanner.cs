/*
 * Finds the object that a statement writes to or calls within a span of SQL text: the table after
 * INSERT, UPDATE, DELETE FROM, MERGE, CREATE TABLE, ALTER TABLE or INDEX ... ON, or the procedure
 * after EXEC. Find tokenizes the whole text so offsets are absolute, checks each keyword starting
 * inside the span, and skips the tokens between that keyword and the name before handing off to
 * ReadName. The first keyword that yields a name wins, and its kind is stamped on the result.
 */
using System;
using System.Collections.Generic;

namespace MSSQLTool.Model
{
    internal static class SqlTargetScanner
    {
        /// <summary>
        /// Returns null for empty text, a non-positive length, or a span with no matching keyword
        /// and name; the span is clamped to the text.
        /// </summary>
        public static SqlTargetReference Find(string text, int start, int length)
        {
            if (string.IsNullOrEmpty(text) || length <= 0)
                return null;

            int min = Math.Max(0, start);
            int max = Math.Min(text.Length, start + length);
            List<SqlToken> tokens = SqlTokenizer.Tokenize(text);
            for (int i = 0; i < tokens.Count; i++)
            {
                SqlToken token = tokens[i];
                // Only keyword tokens that start inside [min, max) are considered.
                if (token.Start < min || token.Start >= max || token.Kind != SqlTokenKind.Keyword)
                {
                    continue;
                }

                SqlTargetKind kind = KindOf(token.Text);
                if (kind == SqlTargetKind.None)
                    continue;
                int index = i + 1;
                // CREATE and ALTER count only when TABLE follows directly; CREATE INDEX is picked
                // up later through its INDEX keyword.
                if (kind == SqlTargetKind.CreateTable)
                {
                    if (index >= tokens.Count || !IsKeyword(tokens[index], "TABLE"))
                        continue;
                    index++;
                }
                else if (kind == SqlTargetKind.AlterTable)
                {
                    if (index >= tokens.Count || !IsKeyword(tokens[index], "TABLE"))
                        continue;
                    index++;
                }
                else if (kind == SqlTargetKind.Index)
                {
                    // Looks for ON among the six tokens after INDEX and gives up if TABLE or VIEW
                    // comes first. For 'CREATE INDEX ix ON dbo.T', CREATE is dropped because INDEX
                    // is not TABLE, and INDEX then finds ON two tokens on and reads dbo.T.
                    int onIndex = -1;
                    for (int scan = index;
                        scan < tokens.Count && scan < index + 6;
                        scan++)
                    {
                        if (IsKeyword(tokens[scan], "ON"))
                        {
                            onIndex = scan;
                            break;
                        }
                        if (IsKeyword(tokens[scan], "TABLE") ||
                            IsKeyword(tokens[scan], "VIEW"))
                        {
                            break;
                        }
                    }
                    if (onIndex < 0)
                        continue;
                    index = onIndex + 1;
                }
                else if (kind == SqlTargetKind.Insert)
                {
                    if (index < tokens.Count && IsKeyword(tokens[index], "INTO"))
                        index++;
                }
                else if (kind == SqlTargetKind.Delete)
                {
                    // A DELETE without FROM directly after it is passed over.
                    if (index >= tokens.Count || !IsKeyword(tokens[index], "FROM"))
                        continue;
                    index++;
                }
                else if (kind == SqlTargetKind.Merge)
                {
                    if (index < tokens.Count && IsKeyword(tokens[index], "INTO"))
                        index++;
                }
                else if (kind == SqlTargetKind.Exec &&
                    index + 1 < tokens.Count &&
                    tokens[index].Kind == SqlTokenKind.Plain &&
                    tokens[index].Text.StartsWith("@", StringComparison.Ordinal) &&
                    tokens[index + 1].Text == "=")
                {
                    // In 'EXEC @rc = proc', the return variable and the = are skipped so that the
                    // procedure name is read.
                    index += 2;
                }
                // For UPDATE TOP, the count is skipped too: a parenthesised count up to its
                // matching close, or otherwise the single next token.
                if (kind == SqlTargetKind.Update &&
                    index < tokens.Count && IsKeyword(tokens[index], "TOP"))
                {
                    index++;
                    if (index < tokens.Count && tokens[index].Text == "(")
                    {
                        int depth = 0;
                        for (; index < tokens.Count; index++)
                        {
                            if (tokens[index].Text == "(") depth++;
                            else if (tokens[index].Text == ")" && --depth == 0)
                            {
                                // Stops just past the parenthesis that closes the count.
                                index++;
                                break;
                            }
                        }
                    }
                    else if (index < tokens.Count)
                        index++;
                }
                // A null result leaves the loop going on to later keywords in the span.
                SqlTargetReference target = ReadName(tokens, index, max);
                if (target != null)
                {
                    target.Kind = kind;
                    return target;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads alternating name and dot tokens from index, skipping comments and stopping at a
        /// token that starts at or past limit. Start and Length run from the first part to the end
        /// of the last, so 'dbo.T' at offset 12 gives Start 12 and Length 5. A trailing dot keeps
        /// the parts already read.
        /// </summary>
        private static SqlTargetReference ReadName(
            List<SqlToken> tokens, int index, int limit)
        {
            List<string> parts = new List<string>();
            int start = -1;
            int end = -1;
            bool needPart = true;
            for (int i = index; i < tokens.Count; i++)
            {
                SqlToken token = tokens[i];
                if (token.Start >= limit)
                    break;
                if (token.Kind == SqlTokenKind.Comment)
                    continue;
                if (needPart)
                {
                    if (token.Kind != SqlTokenKind.Plain) break;
                    string value = SqlTokenizer.Unquote(token);
                    if (string.IsNullOrEmpty(value)) break;
                    if (start < 0) start = token.Start;
                    end = token.Start + token.Length;
                    parts.Add(value);
                    needPart = false;
                }
                else
                {
                    if (token.Text != ".") break;
                    needPart = true;
                }
            }
            if (parts.Count == 0)
                return null;
            return new SqlTargetReference
            {
                Name = string.Join(".", parts),
                Start = start,
                Length = end - start
            };
        }

        /// <summary>
        /// True only for keyword tokens with this text, in any case.
        /// </summary>
        private static bool IsKeyword(SqlToken token, string value)
        {
            return token.Kind == SqlTokenKind.Keyword &&
                string.Equals(token.Text, value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the first keyword of a target to its kind; CREATE and ALTER stay tentative until
        /// Find sees TABLE after them.
        /// </summary>
        private static SqlTargetKind KindOf(string keyword)
        {
            if (string.Equals(keyword, "INSERT", StringComparison.OrdinalIgnoreCase))
                return SqlTargetKind.Insert;
            if (string.Equals(keyword, "UPDATE", StringComparison.OrdinalIgnoreCase))
                return SqlTargetKind.Update;
            if (string.Equals(keyword, "DELETE", StringComparison.OrdinalIgnoreCase))
                return SqlTargetKind.Delete;
            if (string.Equals(keyword, "MERGE", StringComparison.OrdinalIgnoreCase))
                return SqlTargetKind.Merge;
            if (string.Equals(keyword, "EXEC", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(keyword, "EXECUTE", StringComparison.OrdinalIgnoreCase))
                return SqlTargetKind.Exec;
            if (string.Equals(keyword, "CREATE", StringComparison.OrdinalIgnoreCase))
                return SqlTargetKind.CreateTable;
            if (string.Equals(keyword, "ALTER", StringComparison.OrdinalIgnoreCase))
                return SqlTargetKind.AlterTable;
            if (string.Equals(keyword, "INDEX", StringComparison.OrdinalIgnoreCase))
                return SqlTargetKind.Index;
            return SqlTargetKind.None;
        }
    }
}
