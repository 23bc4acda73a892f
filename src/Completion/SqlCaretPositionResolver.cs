using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace MSSQLTool.Completion
{
    /// <summary>
    /// Maps a caret offset in a T-SQL buffer to the kind of completion wanted there, first from the
    /// token stream and then, when no word is being typed, from the parsed tree.
    /// </summary>
    static class SqlCaretPositionResolver
    {
        /// <summary>
        /// Keywords that open or continue a clause; the scan walks back to the nearest one at the
        /// caret's nesting level to decide the context.
        /// </summary>
        static readonly HashSet<string> ClauseWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "FROM", "JOIN", "APPLY", "WHERE", "HAVING", "ON", "GROUP", "ORDER",
            "BY", "AND", "OR", "INTO", "UPDATE", "USING", "MERGE", "SET", "VALUES", "UNION",
            "EXCEPT", "INTERSECT", "OPTION", "WHEN", "THEN"
        };

        /// <summary>
        /// Words that may follow a table name but can never be its alias; without this list "FROM t
        /// WHERE" would read WHERE as the alias of t.
        /// </summary>
        static readonly HashSet<string> NonAliasWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ON", "USING", "WITH", "AS", "JOIN", "APPLY", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS",
            "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "OPTION", "SET", "VALUES",
            "THEN", "WHEN", "FROM", "SELECT", "DELETE", "INSERT", "UPDATE", "MERGE", "PIVOT", "UNPIVOT", "FOR"
        };

        /// <summary>
        /// Returns Unknown for an empty buffer or a caret at offset 0. A caller that already holds
        /// the parsed tree may pass it as fragment to skip a second parse.
        /// </summary>
        public static SqlCaretPosition Resolve(string parseText, int caretOffset, TSqlFragment fragment = null)
        {
            SqlCaretPosition position = new SqlCaretPosition { Kind = SqlCaretKind.Unknown };
            string text = parseText ?? string.Empty;
            // Clamps the caret into the text, so an offset of -5 becomes 0 and an offset past the
            // end becomes text.Length.
            int caret = Math.Max(0, Math.Min(caretOffset, text.Length));
            if (caret == 0 || text.Length == 0) return position;

            int wordStart = WordStart(text, caret);
            // Prefix is the part of the current word left of the caret; with text "SELECT co" and
            // the caret at 9, wordStart is 7 and Prefix is "co".
            position.Prefix = text.Substring(wordStart, caret - wordStart);

            // A word being typed on a fresh line may be the start of a new statement.
            bool typingWord = position.Prefix.Length > 0;
            if (typingWord && StartsStatementAfterBlankLine(text, wordStart, position.Prefix))
                return new SqlCaretPosition { Kind = SqlCaretKind.StatementStart, Prefix = position.Prefix };

            // The tree is only consulted when the caret is not inside a word, so Prefix is always
            // empty when DecidedByTree is set.
            TSqlFragment parsed = !typingWord ? (fragment ?? Parse(text)) : null;

            // A half-written word would distort a parse, so while one is typed only the token stream is read.
            // Otherwise the parsed tree's own tokens are used, so their offsets agree with the tree's spans.
            List<TSqlParserToken> tokens = SignificantTokens(parsed?.ScriptTokenStream) ?? Tokenize(text);

            SqlCaretPosition fromTokens = Scan(tokens, text, caret, wordStart);
            // A dotted name decided from tokens wins over the tree, because the tree's spans
            // cannot say which qualifier sits before the dot.
            if (fromTokens.Kind == SqlCaretKind.Member) return fromTokens;

            if (parsed != null)
            {
                TSqlParserToken last = LastTokenBefore(tokens, caret);
                // A dot as the last token means a member name is expected next, which only the
                // token scan can describe.
                if (last != null && last.TokenType != TSqlTokenType.Dot)
                {
                    SqlCaretPosition decided = Decide(parsed, tokens, last);
                    if (decided.Kind != SqlCaretKind.Unknown)
                    {
                        decided.DecidedByTree = true;
                        // Prefix is copied from the text because Decide builds positions that
                        // carry none.
                        decided.Prefix = position.Prefix;

                        // The tree knows the caret is in a condition, but not which comparison is being
                        // written; the token scan supplies that column and the clause that owns it.
                        if (decided.Kind == SqlCaretKind.Predicate)
                        {
                            decided.ActiveColumn = fromTokens.ActiveColumn;
                            decided.PredicateOwner = fromTokens.PredicateOwner;
                        }
                        return decided;
                    }
                }
            }
            return fromTokens;
        }

        /// <summary>
        /// Walks back over word characters, including brackets, so a partly typed "[My Ta" is
        /// treated as one word.
        /// </summary>
        static int WordStart(string text, int caret)
        {
            int start = caret;
            while (start > 0 && IsWordCharacter(text[start - 1])) start--;
            return start;
        }

        // A statement keyword being typed at the start of a line that follows a blank line opens a new
        // statement, unless it continues the one already written.
        static bool StartsStatementAfterBlankLine(string text, int wordStart, string prefix)
        {
            // Words longer than 16 characters are assumed to be no statement keyword and are
            // rejected before the starter list is searched.
            if (prefix.Length == 0 || prefix.Length > 16) return false;
            if (!char.IsLetter(prefix[0]) && prefix[0] != '_') return false;
            for (int i = 1; i < prefix.Length; i++)
            {
                char c = prefix[i];
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '$') return false;
            }
            if (!SqlStatementWindow.Starters.Any(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))) return false;

            int lineStart = wordStart;
            while (lineStart > 0 && (text[lineStart - 1] == ' ' || text[lineStart - 1] == '\t')) lineStart--;
            // The word has to be the first thing on its line, with only spaces or tabs in front of
            // it.
            if (lineStart == 0 || text[lineStart - 1] != '\n') return false;

            // A line that holds only these characters is blank; a comment is text.
            int end = lineStart - 1;
            // When end is 0 the previous line starts at offset 0. LastIndexOf returns -1 when
            // there is no earlier newline, and adding 1 makes the start 0.
            int start = end > 0 ? text.LastIndexOf('\n', end - 1) + 1 : 0;
            for (int i = start; i < end; i++)
                if (text[i] != ' ' && text[i] != '\t' && text[i] != '\r') return false;

            // ORDER BY, UNION ALL, END TRY: a word that continues the statement already written does not
            // start a new one.
            return !SqlStatementWindow.IsContinuation(LeadingWord(text), prefix, text, wordStart, false);
        }

        /// <summary>
        /// Returns the first word of the script after skipping whitespace and leading comments, or
        /// an empty string when no word is found. An unclosed block comment consumes the rest of
        /// the text.
        /// </summary>
        static string LeadingWord(string text)
        {
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? text.Length : close + 2;
                    continue;
                }
                break;
            }
            int start = i;
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
            return i > start ? text.Substring(start, i - start) : string.Empty;
        }

        /// <summary>
        /// A parse that throws yields null, and Resolve then falls back to tokenizing the text
        /// itself.
        /// </summary>
        static TSqlFragment Parse(string text)
        {
            try
            {
                // Quoted identifiers are on, so "name" is read as an identifier rather than a
                // string, which matches what Unquote handles.
                TSql170Parser parser = new TSql170Parser(initialQuotedIdentifiers: true);
                return parser.Parse(new System.IO.StringReader(text), out _);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Reads the context from the clause keywords and parentheses in the token stream, counting nesting
        // so that only keywords at the caret's own level are taken into account.
        static SqlCaretPosition Scan(List<TSqlParserToken> tokens, string text, int caret, int wordStart)
        {
            SqlCaretPosition position = new SqlCaretPosition { Kind = SqlCaretKind.Unknown };
            if (tokens == null || tokens.Count == 0) return position;

            position.Prefix = text.Substring(wordStart, caret - wordStart);

            // Tokens that start before the caret.
            int count = 0;
            while (count < tokens.Count && tokens[count].Offset < caret) count++;
            if (count == 0) return position;

            // depth[i] is the nesting level in front of token i. A closing parenthesis lowers the
            // level before its own depth is stored, so a matching pair gets the same depth. The
            // level never drops below zero, so a stray ")" cannot push later tokens negative.
            int[] depth = new int[count];
            int level = 0;
            for (int i = 0; i < count; i++)
            {
                if (tokens[i].TokenType == TSqlTokenType.RightParenthesis) level = Math.Max(0, level - 1);
                depth[i] = level;
                if (tokens[i].TokenType == TSqlTokenType.LeftParenthesis) level++;
            }

            // What was written before the word being typed. A qualified name there shows where the caret sits
            // without a SELECT statement having to surround it.
            SqlCaretPosition member = ReadMember(tokens, depth, text, caret, wordStart, count);
            if (member != null) return member;

            // A token that reaches the caret is the word being typed. When it is a keyword that opens a slot,
            // the slot after it is what is completed.
            int typing = -1;
            bool consumedPartial = false;
            // A token is being typed only when the character just before the caret is not
            // whitespace and the last token reaches the caret. It is then taken out of count so
            // the clause search looks at what came before it.
            if (caret > 0 && !char.IsWhiteSpace(text[caret - 1]))
            {
                TSqlParserToken partial = tokens[count - 1];
                if (partial.Offset + (partial.Text?.Length ?? 0) >= caret)
                {
                    typing = count - 1;
                    count--;
                    consumedPartial = true;
                }
            }
            if (consumedPartial && typing >= 0)
            {
                TSqlParserToken last = tokens[typing];
                // The token has to end exactly at the caret. In that case "FROM|" completes the
                // slot after FROM, and NeedsLeadingSeparator tells the caller to insert a space
                // first.
                if (last.Offset + (last.Text?.Length ?? 0) == caret)
                {
                    SqlCaretPosition slot = SlotAfterKeyword(Word(last));
                    if (slot != null)
                    {
                        slot.Prefix = string.Empty;
                        slot.NeedsLeadingSeparator = true;
                        return slot;
                    }
                }
            }

            if (count == 0) return position;

            int lastIndex = count - 1;
            // An opening parenthesis at the end belongs with the word before it.
            if (tokens[lastIndex].TokenType == TSqlTokenType.LeftParenthesis && lastIndex > 0) lastIndex--;
            int caretLevel = depth[lastIndex];

            int clause = -1;
            for (int i = lastIndex; i >= 0; i--)
            {
                if (depth[i] == caretLevel && ClauseWords.Contains(Word(tokens[i])))
                {
                    clause = i;
                    break;
                }
            }
            if (clause < 0) return position;

            string keyword = Word(tokens[clause]);
            // AND and OR are reported under the WHERE, HAVING or ON that owns them. That result is
            // null when none precedes them at the same level.
            position.EnclosingClause = keyword == "AND" || keyword == "OR" ? PredicateOwnerOf(tokens, depth, clause, caretLevel) : keyword;

            if (keyword == "BY")
            {
                // BY alone is ambiguous. Only GROUP or ORDER directly before it sets a kind;
                // otherwise Kind stays Unknown.
                string withBy = PreviousWord(tokens, depth, clause, caretLevel);
                if (withBy == "GROUP") { position.Kind = SqlCaretKind.GroupBy; position.EnclosingClause = "GROUP BY"; }
                else if (withBy == "ORDER") { position.Kind = SqlCaretKind.OrderBy; position.EnclosingClause = "ORDER BY"; }
                return position;
            }

            if (keyword == "WHERE" || keyword == "HAVING" || keyword == "ON" || keyword == "AND" || keyword == "OR")
            {
                position.Kind = SqlCaretKind.Predicate;
                position.InPredicateClause = true;
                // AND and OR carry no name of their own, so what was written last is what says which side of the AND this is.
                position.ActiveColumn = PredicateColumn(tokens, depth, lastIndex, caretLevel);
                position.PredicateOwner = PredicateOwnerOf(tokens, depth, clause, caretLevel);
                return position;
            }
            if (keyword == "SELECT")
            {
                position.Kind = SqlCaretKind.SelectList;
                return position;
            }
            if (keyword == "INTO" || keyword == "UPDATE")
            {
                position.Kind = SqlCaretKind.DataSource;
                return position;
            }
            if (keyword == "USING")
            {
                position.Kind = SqlCaretKind.MergeSource;
                return position;
            }

            // FROM and JOIN take a table, and once one is written the position after it is described by
            // that table and its alias rather than by the clause keyword itself.
            bool isJoin = keyword == "JOIN" || keyword == "APPLY";
            if (keyword != "FROM" && !isJoin) return position;

            // Right after the keyword, or after the keyword and an opening parenthesis, no object is written yet.
            if (clause == lastIndex)
            {
                position.Kind = keyword == "JOIN" ? SqlCaretKind.Join : SqlCaretKind.DataSource;
                return position;
            }
            // A source name being typed directly after the keyword or after a comma, as in "FROM
            // a, b|", is still asking for a data source.
            if (consumedPartial)
            {
                if (typing == clause + 1 || (typing > 0 && tokens[typing - 1].TokenType == TSqlTokenType.Comma))
                {
                    position.Kind = keyword == "JOIN" ? SqlCaretKind.Join : SqlCaretKind.DataSource;
                    return position;
                }
            }
            else if (caret <= 0 || !char.IsWhiteSpace(text[caret - 1]))
            {
                // The caret touches the last token without being inside a word: nothing after the source
                // is settled yet.
                return position;
            }

            int first = clause + 1;
            // Only the last comma-separated item at this level is described. For "FROM a x, b y"
            // the first index lands on b.
            for (int i = clause + 1; i <= lastIndex; i++)
            {
                if (depth[i] == caretLevel && tokens[i].TokenType == TSqlTokenType.Comma) first = i + 1;
            }
            if (first > lastIndex)
            {
                position.Kind = SqlCaretKind.DataSource;
                return position;
            }

            string source = string.Empty;
            int index = first;
            // A derived table or a table-valued call starts with `(...)`: it has no name of its own, so what
            // follows it can only be its alias.
            if (tokens[index].TokenType == TSqlTokenType.LeftParenthesis)
                index = AfterParenthesis(tokens, depth, index, lastIndex);
            else
                while (index <= lastIndex && depth[index] == caretLevel && IsNameToken(tokens[index]))
                {
                    if (source.Length > 0) source += ".";
                    source += Unquote(tokens[index]);
                    index++;
                    if (index <= lastIndex && depth[index] == caretLevel && tokens[index].TokenType == TSqlTokenType.Dot) index++;
                    else break;
                }

            string alias = null;
            if (index <= lastIndex && depth[index] == caretLevel)
            {
                if (IsWord(tokens[index], "AS")) index++;
                if (index <= lastIndex && depth[index] == caretLevel && IsNameToken(tokens[index])
                    && !NonAliasWords.Contains(Word(tokens[index]))) alias = Unquote(tokens[index]);
            }

            if (source.Length == 0 && alias == null)
            {
                position.Kind = SqlCaretKind.DataSource;
                return position;
            }
            position.Kind = isJoin ? SqlCaretKind.JoinSource : SqlCaretKind.Member;
            // When there is no name, as with a derived table, the alias stands in as the source
            // name.
            position.SourceName = source.Length > 0 ? source : alias;
            position.AliasWritten = alias != null;
            // APPLY and CROSS JOIN take no condition.
            if (isJoin) position.TakesOn = keyword != "APPLY" && PreviousWord(tokens, depth, clause, caretLevel) != "CROSS";
            return position;
        }

        // Which completions the keyword just written asks for. This is the keyword's whole meaning, and
        // every caller must come through here: a second list is where the two stop agreeing.
        internal static bool IsSlotOpeningKeyword(string word)
        {
            return SlotAfterKeyword((word ?? string.Empty).ToUpperInvariant()) != null;
        }

        static SqlCaretPosition SlotAfterKeyword(string keyword)
        {
            switch (keyword)
            {
                case "FROM": return new SqlCaretPosition { Kind = SqlCaretKind.DataSource, EnclosingClause = "FROM" };
                case "JOIN": return new SqlCaretPosition { Kind = SqlCaretKind.Join, EnclosingClause = "JOIN" };
                case "APPLY": return new SqlCaretPosition { Kind = SqlCaretKind.Join, EnclosingClause = "APPLY" };
                case "SELECT": return new SqlCaretPosition { Kind = SqlCaretKind.SelectList, EnclosingClause = "SELECT" };
                case "WHERE": case "HAVING": case "ON":
                    return new SqlCaretPosition { Kind = SqlCaretKind.Predicate, InPredicateClause = true, PredicateOwner = keyword, EnclosingClause = keyword };
                default: return null;
            }
        }

        static string Word(TSqlParserToken token) { return (token?.Text ?? string.Empty).ToUpperInvariant(); }
        static bool IsWord(TSqlParserToken token, string word) { return string.Equals(token?.Text, word, StringComparison.OrdinalIgnoreCase); }

        // A word typed right after a dot completes a member of the qualifier in front of it; the clause it
        // sits in says whether that qualifier names a data source or something else.
        static SqlCaretPosition ReadMember(List<TSqlParserToken> tokens, int[] depths, string text, int caret, int wordStart, int count)
        {
            // Applies only when the word under the caret, which may be empty, directly follows a
            // '.' character in the text.
            if (wordStart <= 0 || text[wordStart - 1] != '.') return null;

            int dot = -1;
            for (int i = count - 1; i >= 0; i--)
            {
                if (tokens[i].Offset == wordStart - 1) { if (tokens[i].TokenType == TSqlTokenType.Dot) dot = i; break; }
                if (tokens[i].Offset < wordStart - 1) break;
            }
            if (dot < 0) return null;

            List<string> parts = new List<string>();
            bool omitted = false;
            int index = dot - 1;
            while (index >= 0)
            {
                // Consecutive dots as in db..table mark an omitted schema. Qualifier then holds
                // only the named parts, and OmittedSchemaQualifier is set.
                if (tokens[index].TokenType == TSqlTokenType.Dot) { omitted = true; index--; continue; }
                if (!IsNameToken(tokens[index])) break;
                parts.Insert(0, Unquote(tokens[index]));
                index--;
                if (index < 0 || tokens[index].TokenType != TSqlTokenType.Dot) break;
                index--;
            }
            int first = index + 1;
            // Index is clamped so a qualifier that starts the script still reads a valid depth.
            int level = depths[Math.Min(first, depths.Length - 1)];

            string clause = ClauseBefore(tokens, depths, first, level);
            string before = first > 0 && depths[first - 1] == level ? Word(tokens[first - 1]) : string.Empty;

            return new SqlCaretPosition
            {
                Kind = SqlCaretKind.Member,
                Qualifier = string.Join(".", parts),
                OmittedSchemaQualifier = omitted,
                EnclosingClause = clause,
                IsDataSourceMember = clause == "FROM" || clause == "JOIN" || clause == "APPLY" || clause == "INTO"
                    || clause == "UPDATE" || clause == "USING" || clause == "MERGE",
                IsJoinSource = before == "JOIN" || before == "APPLY",
                Prefix = text.Substring(wordStart, caret - wordStart)
            };
        }

        // Works back from the end of what was written to the comparison the predicate is one side of, and names
        // the column on its near side. The clause keyword they sit under is what routes the condition here at
        // all, so this is only reached where a comparison can be open. The search ends at the WHERE, HAVING or
        // ON that owns the condition, so a comparison in an earlier SET or ON is not taken.
        static string PredicateColumn(List<TSqlParserToken> tokens, int[] depths, int last, int level)
        {
            int compare = last;
            for (; compare >= 0; compare--)
            {
                if (depths[compare] != level) continue;
                if (IsComparisonToken(tokens[compare])) break;
                string word = Word(tokens[compare]);
                if (word == "WHERE" || word == "HAVING" || word == "ON") return null;
            }
            // A comparison at index 0 has nothing on its left, so no column is reported.
            if (compare <= 0) return null;

            int index = compare - 1;
            if (index < 0 || depths[index] != level || !IsNameToken(tokens[index])) return null;

            List<string> parts = new List<string>();
            for (; index >= 0 && depths[index] == level; index--)
            {
                if (!IsNameToken(tokens[index])) break;
                parts.Insert(0, Unquote(tokens[index]));
                index--;
                if (index < 0 || depths[index] != level || tokens[index].TokenType != TSqlTokenType.Dot) break;
            }
            return parts.Count > 0 ? string.Join(".", parts) : null;
        }

        // The clause keyword that owns the condition a predicate word sits in, looking back at the nearest one at its own level.
        static string PredicateOwnerOf(List<TSqlParserToken> tokens, int[] depths, int clause, int level)
        {
            for (int i = clause; i >= 0; i--)
            {
                if (depths[i] != level) continue;
                string word = Word(tokens[i]);
                if (word == "WHERE" || word == "HAVING" || word == "ON") return word;
            }
            return null;
        }

        // Only something that stands on one side of a comparison can be the column a list is completed against.
        static bool IsComparisonToken(TSqlParserToken token)
        {
            string text = (token?.Text ?? string.Empty).Trim();
            switch (text)
            {
                case "=": case "<>": case "!=": case "!>": case "!<": case ">": case "<": case ">=": case "<=": return true;
                default: return false;
            }
        }

        // The nearest clause keyword before the index at the same nesting level.
        static string ClauseBefore(List<TSqlParserToken> tokens, int[] depths, int index, int level)
        {
            // Searches strictly before index. The Min clamp keeps an index equal to the array
            // length in bounds.
            for (int i = Math.Min(index, depths.Length) - 1; i >= 0; i--)
            {
                if (depths[i] != level) continue;
                string word = Word(tokens[i]);
                if (ClauseWords.Contains(word)) return word;
            }
            return string.Empty;
        }

        static bool IsNameToken(TSqlParserToken token)
        {
            return token != null && (token.TokenType == TSqlTokenType.Identifier || token.TokenType == TSqlTokenType.QuotedIdentifier || token.TokenType == TSqlTokenType.AsciiStringOrQuotedIdentifier);
        }

        static string PreviousWord(List<TSqlParserToken> tokens, int[] depths, int index, int level)
        {
            for (int i = index - 1; i >= 0; i--) if (depths[i] == level) return Word(tokens[i]);
            return string.Empty;
        }

        /// <summary>
        /// Returns the index just past the ")" that matches at the same depth. If the parenthesis
        /// is unclosed it returns last + 1, which leaves no alias to read.
        /// </summary>
        static int AfterParenthesis(List<TSqlParserToken> tokens, int[] depths, int open, int last)
        {
            for (int i = open + 1; i <= last; i++)
                if (depths[i] == depths[open] && tokens[i].TokenType == TSqlTokenType.RightParenthesis) return i + 1;
            return last + 1;
        }

        /// <summary>
        /// Strips one pair of brackets or double quotes and undoes doubled closers: "[a]]b]"
        /// becomes "a]b". Text shorter than two characters is returned as it is.
        /// </summary>
        static string Unquote(TSqlParserToken token)
        {
            string text = token?.Text ?? string.Empty;
            if (text.Length < 2) return text;
            char first = text[0], last = text[text.Length - 1];
            if (first == '[' && last == ']') return text.Substring(1, text.Length - 2).Replace("]]", "]");
            if (first == '"' && last == '"') return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            return text;
        }

        // The narrowest source reference or relevant clause that contains the last token before the caret;
        // on equal length the lower priority wins.
        static SqlCaretPosition Decide(TSqlFragment fragment, List<TSqlParserToken> tokens, TSqlParserToken last)
        {
            // Only the start offset of the last token is tested, so the caret's context is that of
            // the token before it.
            SqlCaretPosition position = new SqlCaretPosition { Kind = SqlCaretKind.Unknown };
            if (fragment == null) return position;

            Collector collector = new Collector();
            // A visitor failure on a partial tree is treated as no decision, and the token scan
            // result is used instead.
            try { fragment.Accept(collector); }
            catch (Exception) { return position; }

            int offset = last.Offset;
            int bestLength = int.MaxValue;
            int bestPriority = int.MaxValue;
            SqlCaretPosition best = null;

            foreach (SourceSpan source in collector.Sources)
                if (Contains(source, offset))
                    Consider(new SqlCaretPosition { Kind = source.IsJoin ? SqlCaretKind.JoinSource : SqlCaretKind.Member, SourceName = source.Name, AliasWritten = source.Alias, TakesOn = source.IsJoin && source.TakesOn }, source.End - source.Start, 0, ref best, ref bestLength, ref bestPriority);

            foreach (Span condition in collector.Predicates)
                if (Contains(condition, offset))
                    Consider(new SqlCaretPosition { Kind = SqlCaretKind.Predicate, InPredicateClause = true }, condition.End - condition.Start, 1, ref best, ref bestLength, ref bestPriority);

            foreach (Span clause in collector.OrderBys)
                if (Contains(clause, offset)) Consider(new SqlCaretPosition { Kind = SqlCaretKind.OrderBy }, clause.End - clause.Start, 2, ref best, ref bestLength, ref bestPriority);
            foreach (Span clause in collector.GroupBys)
                if (Contains(clause, offset)) Consider(new SqlCaretPosition { Kind = SqlCaretKind.GroupBy }, clause.End - clause.Start, 2, ref best, ref bestLength, ref bestPriority);
            foreach (Span clause in collector.SelectLists)
                if (Contains(clause, offset)) Consider(new SqlCaretPosition { Kind = SqlCaretKind.SelectList }, clause.End - clause.Start, 3, ref best, ref bestLength, ref bestPriority);

            if (best != null) return best;
            return position;
        }

        static void Consider(SqlCaretPosition candidate, int length, int priority, ref SqlCaretPosition best, ref int bestLength, ref int bestPriority)
        {
            // A shorter span always wins. On a tie the lower priority is kept, so a source beats a
            // predicate of the same length.
            if (length > bestLength) return;
            if (length == bestLength && priority >= bestPriority) return;
            best = candidate; bestLength = length; bestPriority = priority;
        }

        static bool IsWordCharacter(char value)
        {
            return char.IsLetterOrDigit(value) || value == '_' || value == '#' || value == '@' || value == '$' || value == ']' || value == '[';
        }

        /// <summary>
        /// The span is half-open, so an offset equal to End falls outside it.
        /// </summary>
        static bool Contains(Span span, int offset) { return offset >= span.Start && offset < span.End; }

        static int End(TSqlFragment fragment)
        {
            // A negative FragmentLength is counted as zero, so End is never below StartOffset.
            return fragment == null ? 0 : fragment.StartOffset + Math.Max(0, fragment.FragmentLength);
        }

        static Span SpanOf(TSqlFragment fragment)
        {
            return new Span { Start = fragment.StartOffset, End = End(fragment) };
        }

        class Span
        {
            public int Start, End;
        }
        class SourceSpan : Span
        {
            public string Name;
            public bool Alias;
            public bool IsJoin;
            public bool TakesOn;
        }

        class Collector : TSqlFragmentVisitor
        {
            public readonly List<SourceSpan> Sources = new List<SourceSpan>();
            public readonly List<Span> Predicates = new List<Span>();
            public readonly List<Span> SelectLists = new List<Span>();
            public readonly List<Span> GroupBys = new List<Span>();
            public readonly List<Span> OrderBys = new List<Span>();


            // A named table spans up to its alias, or up to its name when it has none.

            public override void Visit(NamedTableReference node)
            {
                string name = node.SchemaObject == null
                    ? null
                    : string.Join(".", node.SchemaObject.Identifiers.Select(delegate (Identifier i) { return i.Value; }));
                // Spans that end at or before their start are dropped, so they can never contain
                // an offset.
                int end = node.Alias != null ? End(node.Alias) : End(node.SchemaObject);
                if (name == null || end <= node.StartOffset) return;
                Sources.Add(new SourceSpan { Start = node.StartOffset, End = end, Name = name, Alias = node.Alias != null });
            }

            public override void Visit(QueryDerivedTable node)
            {
                if (node.Alias == null) return;
                // A derived table is known only by its alias.
                Sources.Add(new SourceSpan { Start = node.StartOffset, End = End(node.Alias), Name = node.Alias.Value, Alias = true });
            }

            public override void ExplicitVisit(QualifiedJoin node)
            {
                // Children are visited first so that the table spans of the second table already
                // exist when MarkJoin looks for them.
                base.ExplicitVisit(node);
                MarkJoin(node.SecondTableReference, true);
                if (node.SearchCondition != null) Predicates.Add(SpanOf(node.SearchCondition));
            }

            public override void ExplicitVisit(UnqualifiedJoin node)
            {
                base.ExplicitVisit(node);
                // Covers CROSS JOIN and APPLY, which take no condition.
                MarkJoin(node.SecondTableReference, false);
            }

            public override void Visit(QuerySpecification node)
            {
                // The select-list span runs from SELECT up to FROM, or over the whole query when
                // there is no FROM clause.
                int fromEnd = node.FromClause != null ? node.FromClause.StartOffset : End(node);
                SelectLists.Add(new Span { Start = node.StartOffset, End = Math.Max(node.StartOffset, fromEnd) });
                if (node.GroupByClause != null) GroupBys.Add(SpanOf(node.GroupByClause));
                if (node.OrderByClause != null) OrderBys.Add(SpanOf(node.OrderByClause));
                if (node.WhereClause != null) Predicates.Add(SpanOf(node.WhereClause));
                if (node.HavingClause != null) Predicates.Add(SpanOf(node.HavingClause));
            }

            void MarkJoin(TableReference reference, bool takesOn)
            {
                if (reference == null) return;
                int end = End(reference);
                // Every source that starts inside the joined reference is marked, including those
                // in nested joins. The join visited last decides TakesOn.
                foreach (SourceSpan source in Sources)
                    if (source.Start >= reference.StartOffset && source.Start < end)
                    {
                        source.IsJoin = true;
                        source.TakesOn = takesOn;
                    }
            }
        }

        #region Tokens

        // A buffer that does not parse fully still carries its tokens, so this is not the fallback it looks like.
        static List<TSqlParserToken> Tokenize(string text)
        {
            try
            {
                TSql170Parser parser = new TSql170Parser(initialQuotedIdentifiers: true);
                return SignificantTokens(parser.GetTokenStream(new System.IO.StringReader(text), out _)) ?? new List<TSqlParserToken>();
            }
            catch (Exception) { return new List<TSqlParserToken>(); }
        }

        // Comments, whitespace and the end-of-file marker say nothing about context and would only get in
        // the way of the depth bookkeeping, so they are gone before any of it runs.
        static List<TSqlParserToken> SignificantTokens(System.Collections.Generic.IList<TSqlParserToken> all)
        {
            // Returns null, not an empty list, so the ?? at the call site can fall through to
            // Tokenize.
            if (all == null || all.Count == 0) return null;
            List<TSqlParserToken> kept = new List<TSqlParserToken>(all.Count);
            foreach (TSqlParserToken token in all)
            {
                switch (token.TokenType)
                {
                    case TSqlTokenType.WhiteSpace:
                    case TSqlTokenType.SingleLineComment:
                    case TSqlTokenType.MultilineComment:
                    case TSqlTokenType.EndOfFile:
                        break;
                    default:
                        kept.Add(token);
                        break;
                }
            }
            return kept;
        }

        static TSqlParserToken LastTokenBefore(List<TSqlParserToken> tokens, int caret)
        {
            TSqlParserToken token = null;
            foreach (TSqlParserToken candidate in tokens)
            {
                if (candidate.Offset >= caret) break;
                token = candidate;
            }
            return token;
        }

        #endregion
    }
}
