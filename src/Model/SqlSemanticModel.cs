/*
 * Holds the token type and the statement-level structure built on top of token lists. SqlToken
 * carries a kind, a character offset and the token text; SqlSelectIntoScanner tokenizes masked SQL
 * and reports each SELECT ... INTO #temp together with its select list. SqlStatementIndex splits a
 * token list into statements at top-level semicolons and at GO lines, numbering batches, and
 * answers which statement or batch covers an offset. Each statement range also keeps its first and
 * last token index, which the rename code uses to scan EXEC statements.
 */
using System;
using System.Collections.Generic;

namespace MSSQLTool.Model
{
    /// <summary>
    /// Start is a character offset into the tokenized text and End is exclusive.
    /// </summary>
    internal sealed class SqlToken
    {
        public SqlTokenKind Kind;
        public int Start;
        public int Length;
        public string Text;

        public int End { get { return Start + Length; } }
        public bool IsComment { get { return Kind == SqlTokenKind.Comment; } }
        public bool IsWordLike { get { return Kind == SqlTokenKind.Identifier || Kind == SqlTokenKind.Keyword; } }
        /// <summary>
        /// Case-insensitive ordinal comparison of the token text.
        /// </summary>
        public bool Is(string value) { return string.Equals(Text, value, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Index is the offset of the owning SELECT, Name the unquoted "#" target, and SelectList the
    /// trimmed text between SELECT and INTO.
    /// </summary>
    internal sealed class SelectIntoReference
    {
        public int Index;
        public string Name;
        public string SelectList;
    }

    /// <summary>
    /// Locates every <c>SELECT ... INTO #temp</c> occurrence in masked SQL (strings/comments already
    /// replaced by spaces, so every character offset still matches the original text).
    /// </summary>
    internal static class SqlSelectIntoScanner
    {
        /// <summary>
        /// Caps the backward walk from an INTO; if no SELECT is found within this many tokens, no
        /// owner is reported.
        /// </summary>
        private const int MaxBackwardTokens = 4000;

        public static List<SelectIntoReference> Find(string maskedSql)
        {
            var result = new List<SelectIntoReference>();
            if (string.IsNullOrEmpty(maskedSql)) return result;

            // Token offsets refer to the masked text.
            var tokens = SqlTokenizer.Tokenize(maskedSql);
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                // IsWordLike accepts INTO whether it was tokenized as a keyword or as an
                // identifier.
                if (!token.IsWordLike || !token.Is("INTO")) continue;

                // This helper starts at the given index inclusive, so i + 1 is the first candidate
                // after INTO.
                int targetIndex = NextSignificant(tokens, i + 1);
                if (targetIndex < 0) continue;

                var targetToken = tokens[targetIndex];
                string target = SqlTokenizer.Unquote(targetToken);
                // Only temp-table targets are reported.
                if (!target.StartsWith("#", StringComparison.Ordinal)) continue;

                // An INTO directly after INSERT, MERGE or BULK targets an existing table, never a creation.
                int prev = PreviousSignificant(tokens, i - 1);
                if (prev >= 0)
                {
                    var prevToken = tokens[prev];
                    if (prevToken.Is("INSERT") || prevToken.Is("MERGE") || prevToken.Is("BULK"))
                        continue;
                }

                int selectIndex = FindOwningSelect(tokens, i);
                if (selectIndex < 0) continue;
                var selectToken = tokens[selectIndex];

                int listStart = selectToken.End;
                // In "SELECT a, b INTO #t" SELECT ends at 6 and INTO starts at 12, so the
                // substring " a, b " of length 6 trims to "a, b".
                int listLength = token.Start - listStart;
                // "SELECT INTO #t" with nothing between gives no entry.
                if (listLength <= 0) continue;

                string selectList = maskedSql.Substring(listStart, listLength).Trim();
                if (selectList.Length == 0) continue;

                result.Add(new SelectIntoReference { Index = selectToken.Start, Name = target, SelectList = selectList });
            }
            return result;
        }

        // Walks back to the SELECT that the INTO at intoIndex belongs to: it must sit at bracket depth 0,
        // with no statement boundary in between. Bracketed parts passed on the way are skipped, so
        // "SELECT o.id, (SELECT MAX(id) FROM t) INTO #x" resolves to the outer SELECT.
        private static int FindOwningSelect(List<SqlToken> tokens, int intoIndex)
        {
            // Walking backward, ")" raises depth and "(" lowers it, so only tokens at the INTO's
            // own bracket level are tested.
            int depth = 0;
            for (int i = intoIndex - 1, steps = 0; i >= 0 && steps < MaxBackwardTokens; i--, steps++)
            {
                var token = tokens[i];
                if (token.IsComment) continue;

                if (token.Text == ")") { depth++; continue; }
                if (token.Text == "(")
                {
                    if (depth > 0) depth--;
                    else return -1; // INTO sits inside a bracket opened before any SELECT
                    continue;
                }
                if (depth > 0) continue;

                if (token.Text == ";") return -1;
                // Any of these at depth 0 means the INTO belongs to a different statement part, so
                // no owner is reported.
                if (token.Is("GO") || token.Is("INSERT") || token.Is("UPDATE") || token.Is("DELETE")
                    || token.Is("MERGE") || token.Is("UNION") || token.Is("EXCEPT") || token.Is("INTERSECT")
                    || token.Is("CREATE") || token.Is("ALTER") || token.Is("DROP") || token.Is("DECLARE")) return -1;
                if (token.Is("SELECT")) return i;
            }
            return -1;
        }

        /// <summary>
        /// Both helpers start at index inclusive and return -1 when only comments remain.
        /// </summary>
        private static int NextSignificant(List<SqlToken> tokens, int index)
        {
            for (int i = index; i < tokens.Count; i++)
            {
                if (!tokens[i].IsComment) return i;
            }
            return -1;
        }

        private static int PreviousSignificant(List<SqlToken> tokens, int index)
        {
            for (int i = index; i >= 0; i--)
            {
                if (!tokens[i].IsComment) return i;
            }
            return -1;
        }
    }

    /// <summary>
    /// Start and End are character offsets; Contains treats End as inside, so a caret just after
    /// the last character still hits the statement. Terminated marks a range closed by a top-level
    /// ";", which is included in the range.
    /// </summary>
    internal sealed class SqlStatementRange
    {
        public int Start;
        public int End;
        public int BatchIndex;
        public int FirstToken;
        public int LastToken;
        public bool Terminated;
        public int Length { get { return Math.Max(0, End - Start); } }
        public bool Contains(int offset) { return offset >= Start && offset <= End; }
    }

    internal sealed class SqlStatementIndex
    {
        /// <summary>
        /// Added in text order, which the binary search in At relies on.
        /// </summary>
        public List<SqlStatementRange> Statements { get; } = new List<SqlStatementRange>();
        /// <summary>
        /// Offset of the first token of each batch, or the text length for a GO at the end.
        /// </summary>
        public List<int> BatchStarts { get; } = new List<int>();

        /// <summary>
        /// Walks non-comment tokens with a bracket depth, so a ";" inside brackets does not end a
        /// statement.
        /// </summary>
        public static SqlStatementIndex Build(string text, IList<SqlToken> tokens)
        {
            var result = new SqlStatementIndex();
            // No tokens yields a single range over the whole text in batch 0.
            if (tokens == null || tokens.Count == 0)
            {
                result.Statements.Add(new SqlStatementRange { Start = 0, End = (text ?? string.Empty).Length, BatchIndex = 0 });
                result.BatchStarts.Add(0);
                return result;
            }

            string source = text ?? string.Empty;
            int batch = 0;
            int depth = 0;
            int firstToken = -1;
            result.BatchStarts.Add(tokens[0].Start);

            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (token.IsComment) continue;
                // The first non-comment token opens a new statement.
                if (firstToken < 0) firstToken = i;

                if (token.Kind == SqlTokenKind.Punctuation)
                {
                    if (token.Text == "(") depth++;
                    else if (token.Text == ")") depth = Math.Max(0, depth - 1);
                    else if (token.Text == ";" && depth == 0)
                    {
                        Add(result, source, tokens, firstToken, i, batch, true);
                        firstToken = -1;
                    }
                    continue;
                }

                // Batch separators are standalone "GO" lines; identifiers merely named "go" do not split.
                if (IsGoSeparator(source, token))
                {
                    // The GO token itself is excluded; a GO with no statement before it adds
                    // nothing.
                    if (firstToken >= 0 && firstToken < i)
                        Add(result, source, tokens, firstToken, i - 1, batch, false);
                    firstToken = -1;
                    batch++;
                    result.BatchStarts.Add(i + 1 < tokens.Count ? tokens[i + 1].Start : source.Length);
                    // Depth resets per batch so an unbalanced "(" in one batch does not suppress
                    // splits in the next.
                    depth = 0;
                }
            }

            // Trailing tokens without a ";" form a final unterminated statement.
            if (firstToken >= 0 && firstToken < tokens.Count)
                Add(result, source, tokens, firstToken, tokens.Count - 1, batch, false);

            // Guarantees at least one range, so At returns null only if Statements is emptied
            // afterwards.
            if (result.Statements.Count == 0)
                result.Statements.Add(new SqlStatementRange { Start = 0, End = source.Length, BatchIndex = 0 });
            return result;
        }

        /// <summary>
        /// Binary search for a range containing offset; otherwise the nearer neighbour wins, ties
        /// going left. With ranges [0,10] and [20,30], offset 14 is 4 from the left end and 6 from
        /// the right start, so [0,10] is returned; offsets past the ends clamp to the first or last
        /// range.
        /// </summary>
        public SqlStatementRange At(int offset)
        {
            if (Statements.Count == 0) return null;
            int lo = 0, hi = Statements.Count - 1;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                var range = Statements[mid];
                if (offset < range.Start) hi = mid - 1;
                else if (offset > range.End) lo = mid + 1;
                else return range;
            }
            int right = Math.Min(lo, Statements.Count - 1);
            int left = Math.Max(0, right - 1);
            var leftRange = Statements[left];
            var rightRange = Statements[right];
            return Math.Abs(offset - leftRange.End) <= Math.Abs(rightRange.Start - offset) ? leftRange : rightRange;
        }

        /// <summary>
        /// Returns a new range spanning every statement in the batch of the statement at offset;
        /// FirstToken and LastToken are left at 0.
        /// </summary>
        public SqlStatementRange InBatch(int offset)
        {
            var statement = At(offset);
            if (statement == null) return null;
            int start = statement.Start, end = statement.End;
            foreach (var item in Statements)
            {
                if (item.BatchIndex != statement.BatchIndex) continue;
                if (item.Start < start) start = item.Start;
                if (item.End > end) end = item.End;
            }
            return new SqlStatementRange { Start = start, End = end, BatchIndex = statement.BatchIndex, Terminated = statement.Terminated };
        }

        private static void Add(SqlStatementIndex index, string text, IList<SqlToken> tokens, int firstToken, int lastToken, int batch, bool terminated)
        {
            // Invalid or empty token ranges add nothing.
            if (firstToken < 0 || lastToken < firstToken || firstToken >= tokens.Count) return;
            int last = Math.Min(lastToken, tokens.Count - 1);
            int start = tokens[firstToken].Start;
            int end = tokens[last].End;
            if (end <= start) return;

            if (index.Statements.Count > 0)
            {
                var previous = index.Statements[index.Statements.Count - 1];
                // A range that neither starts nor ends after the previous one is dropped.
                if (start <= previous.Start && end <= previous.End) return;
            }

            index.Statements.Add(new SqlStatementRange { Start = start, End = end, BatchIndex = batch, FirstToken = firstToken, LastToken = last, Terminated = terminated });
        }

        /// <summary>
        /// GO counts only when everything before it on its line is spaces or tabs, so "  GO" splits
        /// a batch while "SELECT 1 GO" does not; what follows GO is not checked.
        /// </summary>
        private static bool IsGoSeparator(string text, SqlToken token)
        {
            if (!token.IsWordLike || !token.Is("GO")) return false;
            int i = token.Start - 1;
            while (i >= 0 && (text[i] == ' ' || text[i] == '\t')) i--;
            return i < 0 || text[i] == '\n' || text[i] == '\r';
        }
    }

    internal sealed class SqlTargetReference
    {
        public SqlTargetKind Kind;
        public string Name;
        public int Start;
        public int Length;
    }
}
