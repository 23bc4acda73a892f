/*
 * Gives analysis rules one statement's view of the tokenized SQL text plus a place to collect
 * diagnostics. First and Last bound every token scan to the statement, or to the whole token list
 * when Statement is null. Next and Previous skip comments within those bounds. The scope tree is
 * built lazily on first use and then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSSQLTool.Model;

namespace MSSQLTool.Analysis
{
    internal sealed class RuleContext
    {
        public string Text;
        public List<SqlToken> Tokens;
        public SqlStatementRange Statement;
        public SqlDocumentModel Model;
        public List<AnalysisDiagnostic> Diagnostics = new List<AnalysisDiagnostic>();

        private SqlScopeTree scope;

        /// <summary>
        /// Negative statement bounds are clamped to zero, and Last is clamped to the final token.
        /// Without a statement, the context covers every token: -1 when Tokens is null.
        /// </summary>
        public int First => Statement == null ? 0 : Math.Max(0, Statement.FirstToken);

        public int Last => Statement == null
            ? (Tokens == null ? -1 : Tokens.Count - 1)
            : Math.Min(Statement.LastToken, Tokens.Count - 1);

        public SqlScopeTree Scope
        {
            get
            {
                // Built only once per context, so changing Text, Tokens or Statement after the
                // first read does not rebuild it.
                if (scope != null) return scope;
                scope = SqlScopeTree.Build(Text, Tokens, Statement);
                return scope;
            }
        }

        public void Add(string ruleId, string message, int start, int length)
        {
            // Empty or negative spans are dropped silently. A duplicate is matched by rule, start
            // and length alone, so a second message for the same span is discarded.
            if (length <= 0 || start < 0) return;
            if (Diagnostics.Any(d =>
                d.RuleId == ruleId &&
                d.Start == start &&
                d.Length == length))
            {
                return;
            }

            Diagnostics.Add(new AnalysisDiagnostic
            {
                RuleId = ruleId,
                Message = message,
                Start = start,
                Length = length
            });
        }

        public void Add(RuleDefinition rule, int start, int length, params object[] args)
        {
            Add(rule.Id, rule.Format(args), start, length);
        }

        public int Next(int index)
        {
            // Both directions stay inside the statement and return -1 when only comments or
            // nothing remain.
            for (int i = index + 1; i <= Last && i < Tokens.Count; i++)
            {
                if (!Tokens[i].IsComment) return i;
            }
            return -1;
        }

        public int Previous(int index)
        {
            for (int i = index - 1; i >= First; i--)
            {
                if (!Tokens[i].IsComment) return i;
            }
            return -1;
        }

        public bool IsWord(int index, string value)
        {
            return index >= 0 && index < Tokens.Count && Tokens[index].IsWordLike && Tokens[index].Is(value);
        }

        public bool IsSymbol(int index, string value)
        {
            // Compares the text exactly and does not check the token kind.
            return index >= 0 && index < Tokens.Count && Tokens[index].Text == value;
        }

        public string Word(int index, bool unquote = false)
        {
            if (index < 0 || index >= Tokens.Count) return string.Empty;
            return unquote ? SqlTokenizer.Unquote(Tokens[index]) : Tokens[index].Text;
        }

        public string Slice(int startIndex, int endIndex)
        {
            // endIndex must be strictly greater, so asking for a single token (start equal to end)
            // returns empty.
            if (startIndex < 0 || endIndex <= startIndex) return string.Empty;
            int start = Tokens[Math.Min(startIndex, Tokens.Count - 1)].Start;
            int end = Tokens[Math.Min(endIndex, Tokens.Count - 1)].End;
            if (end <= start) return string.Empty;
            var chars = Text.Substring(start, Math.Min(end, Text.Length) - start).ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Each CR, LF or tab becomes one space, so the result keeps its length. For
                // example, "a\r\nb" becomes "a  b".
                if (chars[i] == '\r' || chars[i] == '\n' || chars[i] == '\t') chars[i] = ' ';
            }
            return new string(chars);
        }

        public int IndexOfWord(string word)
        {
            for (int i = First; i <= Last && i < Tokens.Count; i++)
            {
                if (Tokens[i].IsWordLike && Tokens[i].Is(word)) return i;
            }
            return -1;
        }

        public int DepthAt(int tokenIndex)
        {
            int depth = 0;
            // Counts parentheses from First up to but not including tokenIndex, and a stray ")"
            // never drives the depth below zero. Example: for the tokens "( a ( b ) c", the depth
            // at c is 1.
            for (int i = First; i < tokenIndex && i < Tokens.Count; i++)
            {
                if (Tokens[i].Text == "(") depth++;
                else if (Tokens[i].Text == ")") depth = Math.Max(0, depth - 1);
            }
            return depth;
        }
    }
}
