/*
 * Builds, for one statement range of an already tokenized script, the row sources that its FROM,
 * JOIN and APPLY clauses bring in, along with CTE names and AS aliases, and answers which of them
 * apply at a given text offset. Build walks the statement's tokens once, adding named and derived
 * sources through Add and following comma lists after FROM. It tags each source with its
 * parenthesis depth and with the index of the top-level SELECT it falls under. The instance keeps
 * the token list and first token index so the offset queries can recount parentheses from the
 * statement start; a tree built with null tokens or a null statement stays empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MSSQLTool.Model
{
    /// <summary>
    /// A named or derived row source found in a FROM, JOIN, APPLY or comma list.
    /// </summary>
    internal sealed class SqlSource
    {
        /// <summary>
        /// The written alias, or else the last dotted part of ObjectName.
        /// </summary>
        public string Alias;
        public string ObjectName;
        public bool IsDerived;
        /// <summary>
        /// Count of unclosed parentheses between the statement's first token and the source; 0 is
        /// the outer query.
        /// </summary>
        public int Depth;
        /// <summary>
        /// Index into the tree's top-level SELECT offsets, left at -1 when the source comes before
        /// every top-level SELECT.
        /// </summary>
        public int Block = -1;
        /// <summary>
        /// Text offset of the source's first token: the name, or the opening parenthesis of a
        /// derived table.
        /// </summary>
        public int Start;
        /// <summary>
        /// Offset and length of the written alias token; both stay 0 for a named source without
        /// one.
        /// </summary>
        public int AliasStart;
        public int AliasLength;

        public string DisplayName
        {
            get { return string.IsNullOrEmpty(Alias) ? ObjectName : Alias; }
        }

        /// <summary>
        /// Matches the alias, the full object name or a trailing dotted part, all
        /// case-insensitively, so 'Orders' and 'dbo.Orders' both match an ObjectName of
        /// 'dbo.Orders'.
        /// </summary>
        public bool Matches(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            return string.Equals(value, Alias, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, ObjectName, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(ObjectName) &&
                 ObjectName.EndsWith("." + value, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal sealed class SqlScopeTree
    {
        public int Start { get; private set; }
        public int End { get; private set; }
        public List<SqlSource> Sources { get; } = new List<SqlSource>();
        public List<string> CteNames { get; } = new List<string>();
        public List<string> SelectAliases { get; } = new List<string>();
        /// <summary>
        /// Ascending offsets of SELECT keywords outside any parenthesis, counted from firstToken.
        /// </summary>
        private readonly List<int> blockStarts = new List<int>();
        private IList<SqlToken> tokens;
        private int firstToken;

        /// <summary>
        /// Words that end a source reference, so in 'FROM t WHERE ...' WHERE is not taken as the
        /// alias of t.
        /// </summary>
        private static readonly HashSet<string> ClauseTerminators = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ON", "WHERE", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER",
            "APPLY", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT",
            "OPTION", "FOR", "WITH", "PIVOT", "UNPIVOT", "SET", "VALUES", "OUTPUT",
            "INTO", "WHEN", "THEN", "ELSE", "END", "USING"
        };

        /// <summary>
        /// Statement token indices are clamped to the token list. The walk visits every FROM, JOIN
        /// and APPLY, including those inside subqueries, and records each source with its own
        /// depth.
        /// </summary>
        public static SqlScopeTree Build(string text, IList<SqlToken> tokens, SqlStatementRange statement)
        {
            SqlScopeTree tree = new SqlScopeTree();
            if (tokens == null || statement == null)
                return tree;

            tree.Start = statement.Start;
            tree.End = statement.End;
            tree.tokens = tokens;
            tree.firstToken = Math.Max(0, statement.FirstToken);
            // Must run after tokens and firstToken are set, since it scans from them; every
            // BlockOf call below reads its result.
            tree.CollectBlockStarts();
            int first = Math.Max(0, statement.FirstToken);
            int last = Math.Min(statement.LastToken, tokens.Count - 1);

            for (int i = first; i <= last; i++)
            {
                SqlToken token = tokens[i];
                if (token.IsComment)
                    continue;
                // A WITH as the statement's first token opens a CTE list.
                if (token.Is("WITH") && i == first)
                    CollectCteNames(tokens, first, last, tree);
                if (!token.IsWordLike)
                    continue;

                if (!token.Is("FROM") && !token.Is("JOIN") && !token.Is("APPLY"))
                    continue;

                int target = NextSignificant(tokens, i + 1, last);
                if (target < 0)
                    continue;

                // A parenthesis after the keyword is a derived table or subquery; its alias is
                // read after the matching close, with an optional AS, and is kept only if it is a
                // plain token.
                if (tokens[target].Text == "(")
                {
                    int close = FindMatchingParen(tokens, target, last);
                    if (close < 0)
                        continue;
                    int alias = NextSignificant(tokens, close + 1, last);
                    if (alias >= 0 && tokens[alias].Is("AS"))
                        alias = NextSignificant(tokens, alias + 1, last);
                    string aliasName = alias >= 0 && tokens[alias].Kind == SqlTokenKind.Plain
                        ? SqlTokenizer.Unquote(tokens[alias])
                        : null;
                    Add(tree, new SqlSource
                    {
                        Alias = aliasName,
                        IsDerived = true,
                        Depth = DepthAt(tokens, first, target),
                        Block = tree.BlockOf(tokens[target].Start),
                        Start = tokens[target].Start,
                        AliasStart = alias >= 0 ? tokens[alias].Start : 0,
                        AliasLength = alias >= 0 ? tokens[alias].Length : 0
                    });
                    // Only FROM can start a comma-separated source list, and the list is followed
                    // from the alias token.
                    if (token.Is("FROM") && aliasName != null)
                        CollectCommaSeparatedSources(tokens, first, last, tree, alias);
                    continue;
                }

                if (tokens[target].Kind != SqlTokenKind.Plain)
                    continue;
                int end;
                // end is the index of the last name part, so a dotted name like a.b.c is read as a
                // whole before looking for an alias.
                string objectName = ReadQualifiedName(tokens, target, last, out end);
                if (string.IsNullOrEmpty(objectName))
                    continue;

                int aliasIndex = NextSignificant(tokens, end + 1, last);
                string explicitAlias = null;
                int aliasStart = 0;
                int aliasLength = 0;
                int sourceEnd = end;
                // A plain word that is not a clause keyword is a bare alias; failing that, AS
                // followed by a plain word is taken.
                if (aliasIndex >= 0 && tokens[aliasIndex].Kind == SqlTokenKind.Plain &&
                    !ClauseTerminators.Contains(tokens[aliasIndex].Text))
                {
                    explicitAlias = SqlTokenizer.Unquote(tokens[aliasIndex]);
                    aliasStart = tokens[aliasIndex].Start;
                    aliasLength = tokens[aliasIndex].Length;
                    sourceEnd = aliasIndex;
                }
                else if (aliasIndex >= 0 && tokens[aliasIndex].Is("AS"))
                {
                    int real = NextSignificant(tokens, aliasIndex + 1, last);
                    if (real >= 0 && tokens[real].Kind == SqlTokenKind.Plain)
                    {
                        explicitAlias = SqlTokenizer.Unquote(tokens[real]);
                        aliasStart = tokens[real].Start;
                        aliasLength = tokens[real].Length;
                        sourceEnd = real;
                    }
                }
                Add(tree, new SqlSource
                {
                    Alias = string.IsNullOrEmpty(explicitAlias) ? LastPart(objectName) : explicitAlias,
                    ObjectName = objectName,
                    Depth = DepthAt(tokens, first, target),
                    Block = tree.BlockOf(tokens[target].Start),
                    Start = tokens[target].Start,
                    AliasStart = aliasStart,
                    AliasLength = aliasLength
                });
                // The comma list is followed from the alias if one was read, or else from the last
                // name part.
                if (token.Is("FROM"))
                    CollectCommaSeparatedSources(tokens, first, last, tree, sourceEnd);
            }

            // Runs over the whole statement once the sources are in.
            CollectSelectAliases(tokens, first, last, tree);
            return tree;
        }

        /// <summary>
        /// Follows 'FROM a x, b y, ...' from the token after the previous source, adding one named
        /// source per comma. The list ends at anything other than a comma, or at a non-plain item
        /// such as a parenthesis.
        /// </summary>
        private static void CollectCommaSeparatedSources(
            IList<SqlToken> tokens, int first, int last, SqlScopeTree tree, int afterSource)
        {
            int cursor = afterSource;
            while (true)
            {
                int comma = NextSignificant(tokens, cursor + 1, last);
                // Table hints written as WITH (...) after a source are skipped, any number of
                // times, before the comma is looked for.
                while (comma >= 0 && tokens[comma].Is("WITH"))
                {
                    int open = NextSignificant(tokens, comma + 1, last);
                    if (open < 0 || tokens[open].Text != "(")
                        return;
                    int close = FindMatchingParen(tokens, open, last);
                    if (close < 0)
                        return;
                    comma = NextSignificant(tokens, close + 1, last);
                }
                if (comma < 0 || tokens[comma].Text != ",")
                    return;

                int target = NextSignificant(tokens, comma + 1, last);
                if (target < 0 || tokens[target].Kind != SqlTokenKind.Plain)
                    return;
                int end;
                string objectName = ReadQualifiedName(tokens, target, last, out end);
                if (string.IsNullOrEmpty(objectName))
                    return;

                int aliasIndex = NextSignificant(tokens, end + 1, last);
                string alias = null;
                int aliasStart = 0;
                int aliasLength = 0;
                int sourceEnd = end;
                if (aliasIndex >= 0 && tokens[aliasIndex].Is("AS"))
                {
                    int real = NextSignificant(tokens, aliasIndex + 1, last);
                    if (real >= 0 && tokens[real].Kind == SqlTokenKind.Plain)
                    {
                        alias = SqlTokenizer.Unquote(tokens[real]);
                        aliasStart = tokens[real].Start;
                        aliasLength = tokens[real].Length;
                        sourceEnd = real;
                    }
                }
                else if (aliasIndex >= 0 && tokens[aliasIndex].Kind == SqlTokenKind.Plain &&
                    !ClauseTerminators.Contains(tokens[aliasIndex].Text))
                {
                    alias = SqlTokenizer.Unquote(tokens[aliasIndex]);
                    aliasStart = tokens[aliasIndex].Start;
                    aliasLength = tokens[aliasIndex].Length;
                    sourceEnd = aliasIndex;
                }
                Add(tree, new SqlSource
                {
                    Alias = string.IsNullOrEmpty(alias)
                        ? LastPart(objectName) : alias,
                    ObjectName = objectName,
                    Depth = DepthAt(tokens, first, target),
                    Block = tree.BlockOf(tokens[target].Start),
                    Start = tokens[target].Start,
                    AliasStart = aliasStart,
                    AliasLength = aliasLength
                });
                cursor = sourceEnd;
            }
        }

        /// <summary>
        /// Counts unclosed parentheses from the statement's first token up to, but not including,
        /// the token at index.
        /// </summary>
        public int DepthAt(IList<SqlToken> tokens, SqlStatementRange statement, int index)
        {
            int first = Math.Max(0, statement.FirstToken);
            return DepthAt(tokens, first, index);
        }

        /// <summary>
        /// Fills blockStarts; it scans to the end of the whole token list, not only to the
        /// statement's last token.
        /// </summary>
        private void CollectBlockStarts()
        {
            if (tokens == null)
                return;
            int depth = 0;
            for (int i = firstToken; i < tokens.Count; i++)
            {
                SqlToken token = tokens[i];
                if (token.Text == "(")
                {
                    depth++;
                    continue;
                }
                if (token.Text == ")")
                {
                    if (depth > 0)
                        depth--;
                    continue;
                }
                if (depth == 0 && token.Is("SELECT"))
                    blockStarts.Add(token.Start);
            }
        }

        /// <summary>
        /// Returns the index of the last top-level SELECT starting at or before offset, or -1; with
        /// SELECT starts at 0 and 40, offset 25 gives 0, offset 40 gives 1 and a negative offset
        /// gives -1.
        /// </summary>
        public int BlockOf(int offset)
        {
            int block = -1;
            for (int i = 0; i < blockStarts.Count; i++)
            {
                if (blockStarts[i] > offset)
                    break;
                block = i;
            }
            return block;
        }

        /// <summary>
        /// Sources at the caret's parenthesis depth or shallower, from anywhere in the statement.
        /// </summary>
        public IReadOnlyList<SqlSource> VisibleAt(int offset)
        {
            int depth = DepthAtOffset(offset);
            return Sources.Where(s => s.Depth <= depth).ToList();
        }

        /// <summary>
        /// Narrows the sources to those under the same top-level SELECT as offset whose declaring
        /// parenthesis scope encloses the caret. One walk keeps a stack of open-parenthesis
        /// offsets, and a source is declared in the innermost scope open when the walk reaches it,
        /// with -1 for the outer level. The caret's scopes are all those open at the first token at
        /// or past offset, plus -1.
        /// </summary>
        internal IReadOnlyList<SqlSource> ReferenceSourcesAt(int offset)
        {
            int block = BlockOf(offset);
            List<SqlSource> candidates = Sources
                .Where(source => source.Block == block)
                .OrderBy(source => source.Start)
                .ToList();
            if (candidates.Count == 0)
                return candidates;

            Stack<int> scopeStack = new Stack<int>();
            Dictionary<SqlSource, int> declaredIn =
                new Dictionary<SqlSource, int>();
            HashSet<int> caretScopes = new HashSet<int>();
            int sourceIndex = 0;
            for (int i = firstToken; i < tokens.Count && tokens[i].Start < End; i++)
            {
                SqlToken token = tokens[i];
                // Captured only once; -1 is always added, so outer-level sources stay visible from
                // inside any parenthesis.
                if (caretScopes.Count == 0 && token.Start >= offset)
                {
                    caretScopes.UnionWith(scopeStack);
                    caretScopes.Add(-1);
                }
                // Sources are assigned before this token's own parenthesis is pushed, so a derived
                // table whose Start is its opening parenthesis belongs to the enclosing scope, not
                // to its own body.
                while (sourceIndex < candidates.Count &&
                       candidates[sourceIndex].Start <= token.Start)
                {
                    declaredIn[candidates[sourceIndex++]] = scopeStack.Count == 0
                        ? -1 : scopeStack.Peek();
                }
                // Stops early once every candidate has a scope and the caret scopes are known.
                if (sourceIndex == candidates.Count && caretScopes.Count > 0)
                    break;
                if (token.Text == "(")
                    scopeStack.Push(token.Start);
                if (token.Text == ")" && scopeStack.Count > 0)
                    scopeStack.Pop();
            }
            // When the caret is at or past End, the scopes still open at the end of the walk
            // apply.
            if (caretScopes.Count == 0)
            {
                caretScopes.UnionWith(scopeStack);
                caretScopes.Add(-1);
            }
            // For 'FROM a WHERE x IN (SELECT 1 FROM b WHERE |)' the caret scopes are the IN
            // parenthesis and -1, so both a and b are returned; with the caret after the closing
            // parenthesis only a is returned.
            return candidates.Where(source =>
            {
                int scope;
                return declaredIn.TryGetValue(source, out scope) &&
                    caretScopes.Contains(scope);
            }).ToList();
        }

        /// <summary>
        /// Only the sources at exactly the caret's depth, such as the FROM list of the subquery the
        /// caret is in.
        /// </summary>
        public IReadOnlyList<SqlSource> OwnSourcesAt(int offset)
        {
            int depth = DepthAtOffset(offset);
            if (depth < 0)
                return Sources;
            return Sources.Where(s => s.Depth == depth).ToList();
        }

        /// <summary>
        /// Among the sources no deeper than the caret that match name, keeps the deepest, and on
        /// equal depth the later one in Sources wins because of &gt;=. With a at depth 0 and
        /// another a at depth 1, a caret at depth 1 resolves the inner one and a caret at depth 0
        /// the outer one.
        /// </summary>
        public SqlSource Resolve(string name, int offset)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;
            int depth = DepthAtOffset(offset);
            SqlSource best = null;
            foreach (SqlSource source in Sources)
            {
                if (source.Depth > depth || !source.Matches(name))
                    continue;
                if (best == null || source.Depth >= best.Depth)
                    best = source;
            }
            return best;
        }

        /// <summary>
        /// Counts the sources whose ObjectName has an entry in columnsBySource listing column
        /// case-insensitively. The lookup uses the dictionary's own comparer, derived tables never
        /// count, and the same table joined twice counts twice.
        /// </summary>
        public int AmbiguityCount(string column, IDictionary<string, List<string>> columnsBySource)
        {
            if (string.IsNullOrWhiteSpace(column) || columnsBySource == null)
                return 0;
            int count = 0;
            foreach (SqlSource source in Sources)
            {
                List<string> columns;
                if (string.IsNullOrEmpty(source.ObjectName) ||
                    !columnsBySource.TryGetValue(source.ObjectName, out columns))
                {
                    continue;
                }
                if (columns.Any(c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase)))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Parenthesis depth before offset, counted from the statement's first token with stray
        /// closes clamped at 0; with no tokens it falls back to the deepest recorded source.
        /// </summary>
        private int DepthAtOffset(int offset)
        {
            if (tokens == null)
                return Sources.Count == 0 ? 0 : Sources.Max(s => s.Depth);
            int depth = 0;
            for (int i = firstToken; i < tokens.Count && tokens[i].Start < offset; i++)
            {
                if (tokens[i].Text == "(") depth++;
                else if (tokens[i].Text == ")") depth = Math.Max(0, depth - 1);
            }
            return depth;
        }

        /// <summary>
        /// Drops a source with neither alias nor object name, such as an unaliased derived table,
        /// and any source that matches one already added by Start, alias and object name.
        /// </summary>
        private static void Add(SqlScopeTree tree, SqlSource source)
        {
            if (string.IsNullOrEmpty(source.Alias) && string.IsNullOrEmpty(source.ObjectName))
                return;
            foreach (SqlSource existing in tree.Sources)
            {
                if (existing.Start == source.Start &&
                    string.Equals(existing.Alias, source.Alias, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.ObjectName, source.ObjectName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            tree.Sources.Add(source);
        }

        /// <summary>
        /// Reads "WITH a AS (...), b AS (...)" names; each name must be followed by an optional AS,
        /// its parenthesised body and a comma to go on to the next.
        /// </summary>
        private static void CollectCteNames(IList<SqlToken> tokens, int first, int last, SqlScopeTree tree)
        {
            // Each pass reads one CTE name and moves i to the comma after its body; the loop step
            // then moves i on to the next name.
            for (int i = first + 1; i >= 0 && i <= last; i = NextSignificant(tokens, i + 1, last))
            {
                if (tokens[i].Kind != SqlTokenKind.Plain)
                    break;
                tree.CteNames.Add(SqlTokenizer.Unquote(tokens[i]));
                int afterName = NextSignificant(tokens, i + 1, last);
                if (afterName >= 0 && tokens[afterName].Is("AS"))
                    afterName = NextSignificant(tokens, afterName + 1, last);
                if (afterName < 0 || tokens[afterName].Text != "(")
                    break;
                int close = FindMatchingParen(tokens, afterName, last);
                if (close < 0)
                    break;
                i = NextSignificant(tokens, close + 1, last);
                if (i < 0 || tokens[i].Text != ",") break;
            }
        }

        /// <summary>
        /// Takes the plain word after every AS in the statement, so table aliases written with AS
        /// are collected too; duplicates are dropped case-insensitively.
        /// </summary>
        private static void CollectSelectAliases(IList<SqlToken> tokens, int first, int last, SqlScopeTree tree)
        {
            for (int i = first; i <= last; i++)
            {
                if (!tokens[i].Is("AS"))
                    continue;
                int name = NextSignificant(tokens, i + 1, last);
                if (name >= 0 && tokens[name].Kind == SqlTokenKind.Plain)
                {
                    string value = SqlTokenizer.Unquote(tokens[name]);
                    if (!tree.SelectAliases.Contains(value, StringComparer.OrdinalIgnoreCase))
                        tree.SelectAliases.Add(value);
                }
            }
        }

        /// <summary>
        /// Joins a dotted name from index onward, passing each part through SqlTokenizer.Unquote,
        /// and sets endIndex to the last name part read; a dot not followed by a plain token ends
        /// the name before that dot.
        /// </summary>
        private static string ReadQualifiedName(IList<SqlToken> tokens, int index, int last, out int endIndex)
        {
            endIndex = index;
            List<string> parts = new List<string> { SqlTokenizer.Unquote(tokens[index]) };
            int cursor = index;
            while (true)
            {
                int dot = NextSignificant(tokens, cursor + 1, last);
                if (dot < 0 || tokens[dot].Text != ".")
                    break;
                int name = NextSignificant(tokens, dot + 1, last);
                if (name < 0 || tokens[name].Kind != SqlTokenKind.Plain)
                    break;
                parts.Add(SqlTokenizer.Unquote(tokens[name]));
                cursor = name;
                endIndex = name;
            }
            return string.Join(".", parts);
        }

        /// <summary>
        /// openIndex must hold an opening parenthesis; returns its matching close at or before
        /// last, or -1 when it stays unclosed.
        /// </summary>
        private static int FindMatchingParen(IList<SqlToken> tokens, int openIndex, int last)
        {
            int depth = 0;
            for (int i = openIndex; i <= last; i++)
            {
                if (tokens[i].Text == "(")
                    depth++;
                else if (tokens[i].Text == ")")
                {
                    depth--;
                    if (depth == 0)
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Index of the first non-comment token from index up to last, or -1.
        /// </summary>
        private static int NextSignificant(IList<SqlToken> tokens, int index, int last)
        {
            for (int i = index; i <= last && i < tokens.Count; i++)
            {
                if (!tokens[i].IsComment)
                    return i;
            }
            return -1;
        }

        private static int DepthAt(IList<SqlToken> tokens, int first, int index)
        {
            int depth = 0;
            for (int i = first; i < index && i < tokens.Count; i++)
            {
                if (tokens[i].Text == "(") depth++;
                else if (tokens[i].Text == ")") depth = Math.Max(0, depth - 1);
            }
            return depth;
        }

        /// <summary>
        /// Last dotted part, so 'dbo.Orders' gives 'Orders'; null or empty input comes back as it
        /// is.
        /// </summary>
        private static string LastPart(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Split('.').Last();
        }
    }
}
