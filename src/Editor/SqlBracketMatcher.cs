/*
 * Finds the parenthesis that matches one touching the caret by walking the SQL token list and
 * counting nesting depth. Only single-character punctuation tokens "(" and ")" are counted, and
 * every other token is stepped over.
 */
using System.Collections.Generic;
using MSSQLTool.Model;
namespace MSSQLTool.Editor
{
    internal struct SqlBracketPair
    {
        public int OpenStart;
        public int CloseStart;
        /// <summary>
        /// A pair is valid only when both offsets are set and the close comes after the open.
        /// TryFind leaves both at -1 whenever it returns false.
        /// </summary>
        public bool IsValid { get { return this.OpenStart >= 0 && this.CloseStart > this.OpenStart; } }
    }

    internal static class SqlBracketMatcher
    {
        internal static bool TryFind(string text, int caret, out SqlBracketPair pair)
        {
            return TryFind(SqlTokenizer.Tokenize(text ?? string.Empty), caret, out pair);
        }

        internal static bool TryFind(IList<SqlToken> tokens, int caret, out SqlBracketPair pair)
        {
            pair = new SqlBracketPair { OpenStart = -1, CloseStart = -1 };
            if (tokens == null || tokens.Count == 0 || caret < 0) return false;
            var index = ParenthesisAt(tokens, caret);
            if (index < 0) return false;
            var current = tokens[index];
            // Scans forward from an opening token: each nested open raises the depth, and the
            // first close at depth zero is the match. Example: in "f((a))" with the caret at 1,
            // the inner pair raises the depth to 1 and lowers it again, so the result is (1, 5).
            if (current.Text == "(")
            {
                var depth = 0;
                for (var i = index + 1; i < tokens.Count; i++)
                {
                    bool open;
                    if (!IsParenthesis(tokens[i], out open)) continue;
                    if (open) depth++;
                    else if (depth == 0) { pair.OpenStart = current.Start; pair.CloseStart = tokens[i].Start; return true; }
                    else depth--;
                }
                return false;
            }

            // Mirror of the forward scan, walking back from a closing token: each nested close is
            // counted, and the first open at a count of zero is the match.
            var close = 0;
            for (var i = index - 1; i >= 0; i--)
            {
                bool open;
                if (!IsParenthesis(tokens[i], out open)) continue;
                if (!open) close++;
                else if (close == 0) { pair.OpenStart = tokens[i].Start; pair.CloseStart = current.Start; return true; }
                else close--;
            }
            return false;
        }

        /// <summary>
        /// The token that IndexAt returns is taken first if it is a parenthesis starting at the
        /// caret. After that, the token before it is taken if it ends at the caret; otherwise the
        /// result is -1.
        /// </summary>
        internal static int ParenthesisAt(IList<SqlToken> tokens, int caret)
        {
            if (tokens == null || tokens.Count == 0) return -1;
            var index = SqlTokenizer.IndexAt(tokens, caret);
            bool open;
            if (index < tokens.Count && tokens[index].Start == caret && IsParenthesis(tokens[index], out open)) return index;
            if (index > 0 && tokens[index - 1].End == caret && IsParenthesis(tokens[index - 1], out open)) return index - 1;
            return -1;
        }

        private static bool IsParenthesis(SqlToken token, out bool open)
        {
            open = false;
            if (token == null || token.Kind != SqlTokenKind.Punctuation || token.Length != 1) return false;
            if (token.Text == "(") { open = true; return true; }
            return token.Text == ")";
        }
    }
}
