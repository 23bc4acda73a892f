/*
 * Turns one statement, split at the caret, into a CompletionContext, then lists and ranks the
 * completion items that fit it. Analyze masks and tokenizes the text, reads declared variables and
 * CTEs, parses the statement unless the caller passes a tree, and asks SqlCaretPositionResolver
 * where the caret is. It then fills the alias scope and referenced columns, and ClassifyPosition
 * refines the context kind, the open function call and the target object. BuildCandidates switches
 * on that kind and fills a CandidateList from the snapshot and the script's own objects, dropping
 * duplicates as it adds. CollectSessionLocalObjects and CollectDeclaredVariables read the rest of
 * the script for the caller, whose results come back into Analyze as localObjects and
 * batchVariables. MatchItem, ObjectInsertText and ObjectDetail score, write and describe single
 * items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using MSSQLTool.Helper;
using MSSQLTool.Model;

namespace MSSQLTool.Completion
{
    /// <summary>
    /// The completion engine. Analyze works out what the caret asks for (through
    /// SqlCaretPositionResolver and SqlPredicateStateClassifier), BuildCandidates lists what fits
    /// there from the metadata snapshot and the script, and FilterCandidates ranks the list for the
    /// typed prefix (through CompletionFilter and CompletionUsageStore).
    /// </summary>
    internal static partial class SqlCompletionAnalyzer
    {
        // Base ranking inside one match level; CompletionFilter clamps it to ±400 and lets the match
        // score dominate, so these only order items that match the prefix equally well.
        private const int ExactSnippetScore = 400;
        /// <summary>
        /// Columns and routine parameters share the highest regular score, so at equal match
        /// quality they rank above aliases, variables and objects.
        /// </summary>
        private const int ColumnScore = 300;
        private const int ParameterScore = 300;
        private const int LocalObjectScore = 280;
        private const int AliasScore = 260;
        /// <summary>
        /// Keywords that fit the exact spot (ON, AS, ASC, AND) use this score, well above the plain
        /// KeywordScore of 40 used for general word lists.
        /// </summary>
        private const int ContextKeywordScore = 240;
        private const int VariableScore = 220;
        private const int ObjectScore = 200;
        private const int FunctionScore = 100;
        private const int TypeScore = 100;
        private const int SnippetScore = 60;
        private const int KeywordScore = 40;
        /// <summary>
        /// Subtracted in AddObject for objects in the sys and INFORMATION_SCHEMA schemas. A sys
        /// table offered as a source at ObjectScore 200 ends at 50, below snippets (60) but still
        /// above plain keywords (40).
        /// </summary>
        private const int SystemPenalty = 150;

        /// <summary>
        /// Words that end a variable's default value at the top level: the next statement, or the
        /// end of a routine header.
        /// </summary>
        private static readonly HashSet<string> DeclarationStops = new HashSet<string>(
            SqlStatementWindow.Starters.Concat(new[] { "AS", "RETURNS", "FOR", "WITH" }), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// After AS inside one of these calls a data type is expected, so ClassifyPosition switches
        /// to DataType there instead of treating AS as the start of an alias.
        /// </summary>
        private static readonly HashSet<string> CastWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CAST", "TRY_CAST" };
        /// <summary>
        /// The first argument of these calls is a type, so right after their "(" the DataType list
        /// is offered.
        /// </summary>
        private static readonly HashSet<string> ConvertWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CONVERT", "TRY_CONVERT" };

        /// <summary>Reserved words that are also function names.</summary>
        private static readonly HashSet<string> KeywordFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "COALESCE", "CONVERT", "NULLIF", "TRY_CONVERT", "LEFT", "RIGHT"
        };

        /// <summary>A name in front of "(" after one of these is an object, not a function call.</summary>
        private static readonly HashSet<string> ObjectNameLeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "INTO", "INSERT", "TABLE", "WITH", "VIEW", "PROC", "PROCEDURE", "FUNCTION", "MERGE", "UPDATE"
        };

        // ------------------------------------------------------------------ analysis

        /// <summary>
        /// Reads the caret between beforeCaret and afterCaret, the two halves of one statement.
        /// localObjects are the objects the script created before the statement and batchVariables
        /// the variables declared before it in its batch. compatibilityLevel picks the parser
        /// (0 = newest). parsedStatement is a parse tree of the statement the caller already holds;
        /// without it the statement is parsed here. Never returns null.
        /// </summary>
        public static CompletionContext Analyze(string beforeCaret, int caretColumn, string afterCaret,
            List<DatabaseObjectMetadata> localObjects, int compatibilityLevel,
            List<DeclaredVariableInfo> batchVariables, TSqlFragment parsedStatement)
        {
            // Null halves count as empty. The caret offset is the length of the first half, so
            // every offset used below counts from the start of the statement.
            string before = beforeCaret ?? string.Empty;
            string statement = before + (afterCaret ?? string.Empty);
            int caret = before.Length;
            // DeclaredVariables is read only from the text before the caret, so a variable
            // declared later in the same statement is not offered.
            CompletionContext context = new CompletionContext
            {
                CurrentStatement = statement,
                CaretInStatement = caret,
                CaretColumn = caretColumn,
                MaskedStatement = SqlTextContext.MaskCommentsAndStrings(statement),
                DeclaredVariables = CollectDeclaredVariables(before),
                BatchVariables = batchVariables ?? new List<DeclaredVariableInfo>(),
                Prefix = string.Empty
            };
            // Null entries are dropped so later lookups can read the objects without checking for
            // null.
            if (localObjects != null) context.LocalObjects.AddRange(localObjects.Where(o => o != null));

            // Tokens come from the masked statement with comment tokens removed, so words inside
            // comments or literals are not taken as keywords or names.
            List<SqlToken> tokens = Significant(context.MaskedStatement);
            SqlToken leading = tokens.FirstOrDefault(t => t.IsWordLike);
            // The first word-like token, upper-cased, names the statement: "select …" gives
            // "SELECT". An empty statement gives an empty string, which matches none of the kind
            // checks below.
            context.StatementKind = leading == null ? string.Empty : leading.Text.ToUpperInvariant();
            // CTEs go in front of the caller's objects. FindObject scans the locals in order, so a
            // CTE named like a #temp table or database table is found first.
            context.LocalObjects.InsertRange(0, CommonTableExpressions(tokens, context.MaskedStatement));

            // Inside a comment or a string nothing is completed.
            if (InsideCommentOrString(statement, caret))
            {
                // A suppressed context makes BuildCandidates return an empty list. Prefix and Kind
                // keep their defaults on this early return.
                context.Suppress = true;
                return context;
            }

            TSqlFragment fragment = parsedStatement;
            // Recorded so the caller can tell whether the tree came from outside or was parsed
            // here.
            context.AnalysisCacheHit = fragment != null;
            // Parse returns null when the parser throws. The resolver and the column collector
            // below then work without a tree.
            if (fragment == null) fragment = Parse(statement, compatibilityLevel, context);

            SqlCaretPosition position = SqlCaretPositionResolver.Resolve(statement, caret, fragment);
            string prefix = position.Prefix ?? string.Empty;
            // Start offset of the word being typed. For "SELECT Na" with the caret at 9 and prefix
            // "Na", wordStart is 7.
            int wordStart = caret - prefix.Length;
            context.Prefix = prefix;
            context.ResolvedKind = position.Kind;
            context.PositionResolved = position.Kind != SqlCaretKind.Unknown;
            context.PositionDecidedByTree = position.DecidedByTree;
            context.EnclosingClause = position.EnclosingClause;
            context.PredicateOwner = position.PredicateOwner;
            context.Qualifier = position.Qualifier;
            context.TableSourceName = position.SourceName;
            context.TableAliasWritten = position.AliasWritten;
            // Only a join source whose position reports that it takes an ON clause leads
            // BuildCandidates to offer ON first.
            context.AwaitingJoinPredicate = position.Kind == SqlCaretKind.JoinSource && position.TakesOn;
            context.HasOmittedSchemaQualifier = position.OmittedSchemaQualifier;
            context.IsJoinSource = position.IsJoinSource;
            context.IsDataSourceMember = position.IsDataSourceMember;
            context.InsertNeedsLeadingSpace = position.NeedsLeadingSeparator;
            // Editor column where the inserted text begins, replacing the typed prefix. It is
            // clamped at 0 in case the prefix is longer than the caret column.
            context.ReplacementStartColumn = Math.Max(0, caretColumn - prefix.Length);

            // Runs before ClassifyPosition because resolving a Member qualifier there reads
            // context.Aliases.
            CollectScope(context, statement, caret, prefix, wordStart);
            if (fragment != null)
            {
                // The collector gets the caret so it can skip the column name being typed.
                // Otherwise a half-written name would count as already referenced.
                ColumnNameCollector columns = new ColumnNameCollector(caret);
                // The visitor may throw on a partial tree. Whatever it gathered before the
                // exception is still assigned below.
                try { fragment.Accept(columns); }
                catch (Exception) { /* a partial tree adds no column names */ }
                context.ReferencedColumns = columns.Referenced;
                context.GroupByColumns = columns.Grouped;
            }

            if (position.Kind == SqlCaretKind.Predicate)
            {
                // The state in front of the word being typed decides what the word may be.
                int depth;
                // Only the text before the word being typed is classified, so the partial word
                // does not shift the state. The depth comes back through the out parameter.
                context.PredicateState = SqlPredicateStateClassifier.Classify(before.Substring(0, wordStart), out depth);
                context.PredicateDepth = depth;
            }

            // head holds only tokens that end at or before wordStart, so the partial word is never
            // taken as the previous token.
            ClassifyPosition(context, position, tokens.Where(t => t.End <= wordStart).ToList(), wordStart);

            // Snippets are offered only outside function arguments, at a statement start or in a
            // general position, and not while a @variable or #temp name is being typed.
            context.SnippetsEnabled = !context.Suppress && context.ArgumentIndex < 0
                && (context.Kind == CompletionContextKind.StatementStart || context.Kind == CompletionContextKind.General)
                && !prefix.StartsWith("@", StringComparison.Ordinal) && !prefix.StartsWith("#", StringComparison.Ordinal);
            if (context.SnippetsEnabled)
            {
                // A snippet whose key equals the prefix, ignoring case, is remembered here.
                // Snippets() then gives it ExactSnippetScore (400) instead of SnippetScore (60).
                context.ExactSnippetPrefix = Snippets
                    .Where(s => string.Equals(s.Key, prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(s => s.Key).FirstOrDefault();
            }
            return context;
        }

        /// <summary>
        /// Aliases of the sources visible at the caret (plus the UPDATE, DELETE or MERGE target),
        /// and the select-list aliases. A source whose name is still being typed is left out.
        /// </summary>
        private static void CollectScope(CompletionContext context, string statement, int caret, string prefix, int wordStart)
        {
            // A document model is built from this statement alone, and the scope tree is that of
            // the statement holding the caret.
            SqlDocumentModel model = SqlDocumentModel.Create(statement);
            SqlScopeTree tree = model.ScopeOf(model.StatementAt(caret));
            // The dotted name that ends at the caret ("dbo.Ord") is still being written.
            int nameStart = wordStart;
            // Walks back over name characters and dots from the word start. For "FROM dbo.Ord",
            // with wordStart at "O", nameStart moves back to the "d" of dbo.
            while (nameStart > 0 && (statement[nameStart - 1] == '.' || char.IsLetterOrDigit(statement[nameStart - 1])
                || "_@#$[]\"".IndexOf(statement[nameStart - 1]) >= 0)) nameStart--;
            foreach (SqlSource source in tree.ReferenceSourcesAt(caret))
            {
                // Derived tables and sources without an object name add no alias, because there is
                // no object to resolve columns from.
                if (source.IsDerived || string.IsNullOrEmpty(source.ObjectName)) continue;
                // A source that begins exactly where the dotted name at the caret begins is the
                // one being typed, so it is left out of the scope.
                if (nameStart < caret && source.Start == nameStart) continue;
                // When the caret sits on an alias being typed, the key becomes the last part of
                // the object name instead. For "FROM dbo.Orders o" with the caret after "o", the
                // key is Orders.
                string alias = prefix.Length > 0 && source.AliasLength > 0 && source.AliasStart == wordStart
                    ? LastPart(source.ObjectName)
                    : source.Alias;
                // The first source seen for a key wins, and later sources with the same alias are
                // ignored.
                if (!string.IsNullOrEmpty(alias) && !context.Aliases.ContainsKey(alias)) context.Aliases[alias] = source.ObjectName;
            }

            // Scans the masked text up to the word start for the statement's target, so a target
            // name still being typed is not found.
            SqlTargetReference target = SqlTargetScanner.Find(context.MaskedStatement, 0, wordStart);
            // An UPDATE, DELETE or MERGE target is added under its last name part unless that name
            // or its full form is already a key. For "UPDATE dbo.Orders SET", Orders maps to
            // dbo.Orders.
            if (target != null && (target.Kind == SqlTargetKind.Update || target.Kind == SqlTargetKind.Delete || target.Kind == SqlTargetKind.Merge)
                && !context.Aliases.ContainsKey(target.Name) && !context.Aliases.ContainsKey(LastPart(target.Name)))
            {
                context.Aliases[LastPart(target.Name)] = target.Name;
            }

            // Select-list aliases that equal a source alias or a built-in type name are dropped,
            // so they do not appear twice or as false column names.
            HashSet<string> sourceAliases = new HashSet<string>(tree.Sources.Select(s => s.Alias).Where(a => a != null), StringComparer.OrdinalIgnoreCase);
            context.SelectAliases.AddRange(tree.SelectAliases.Where(a => !sourceAliases.Contains(a)
                && !BuiltInTypes.Contains(a, StringComparer.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Turns the resolved position into the context kind, and settles what the resolver leaves
        /// open: new names (no list), data types, EXEC, the INSERT column list, @variables and the
        /// argument of the open function call. head holds the statement's tokens before the word
        /// being typed.
        /// </summary>
        private static void ClassifyPosition(CompletionContext context, SqlCaretPosition position, List<SqlToken> head, int wordStart)
        {
            string prefix = context.Prefix;
            // Starts from the kind the resolver gives. The steps below may suppress the context or
            // override the kind, and the first override that applies returns.
            context.Kind = KindOf(position);
            // Nothing written before the word: a statement is being started.
            if (context.Kind == CompletionContextKind.General && head.Count == 0) context.Kind = CompletionContextKind.StatementStart;
            SqlToken previous = head.Count > 0 ? head[head.Count - 1] : null;
            SqlToken beforePrevious = head.Count > 1 ? head[head.Count - 2] : null;

            // Stack of indexes of "(" tokens that are still open. The top of the stack is the
            // innermost open parenthesis around the caret.
            Stack<int> open = new Stack<int>();
            for (int i = 0; i < head.Count; i++)
            {
                if (head[i].Text == "(") open.Push(i);
                else if (head[i].Text == ")" && open.Count > 0) open.Pop();
            }
            int parenthesis = open.Count > 0 ? open.Peek() : -1;
            // The token before the innermost open "(" is the possible callee. An open parenthesis
            // at index 0 has no callee.
            SqlToken callee = parenthesis > 0 ? head[parenthesis - 1] : null;
            // The dotted name in front of the parenthesis, and the word before that name.
            int nameStart = parenthesis - 1;
            while (nameStart >= 2 && head[nameStart - 1].Text == ".") nameStart -= 2;
            // The word before the dotted name that precedes "(". In "INSERT INTO dbo . T (", the
            // parenthesis is at index 5, nameStart steps from 4 back to 2, and nameLeader is INTO.
            SqlToken nameLeader = nameStart > 0 ? head[nameStart - 1] : null;
            // The callee counts as a function name when it is an identifier that is not a
            // variable, or a reserved word that is also a function, such as LEFT or CONVERT.
            bool calleeIsName = callee != null && !callee.Text.StartsWith("@", StringComparison.Ordinal)
                && (callee.Kind == SqlTokenKind.Identifier || KeywordFunctions.Contains(callee.Text));
            // After INTO, TABLE, PROC and the other leaders, the name before "(" is an object
            // being defined or filled, not a call, so no argument index is set.
            if (calleeIsName && (nameLeader == null || !ObjectNameLeaders.Contains(nameLeader.Text)))
            {
                // Counts the top-level commas after the open "(". For "SUBSTRING(a, b, " the index
                // is 2. Commas inside nested parentheses are ignored through depth.
                int argument = 0, depth = 0;
                for (int i = parenthesis + 1; i < head.Count; i++)
                {
                    if (head[i].Text == "(") depth++;
                    else if (head[i].Text == ")") depth--;
                    else if (depth == 0 && head[i].Text == ",") argument++;
                }
                context.ArgumentIndex = argument;
                context.FunctionName = callee.Text;
            }

            // True inside CAST or TRY_CAST, where AS introduces the target type rather than an
            // alias.
            bool inCast = callee != null && CastWords.Contains(callee.Text);
            // A word that starts with a digit is a number literal, so nothing is completed.
            if (prefix.Length > 0 && char.IsDigit(prefix[0]))
            {
                context.Suppress = true;
            }
            else if (previous != null && previous.Is("AS") && !inCast
                && (position.Kind == SqlCaretKind.SelectList || position.Kind == SqlCaretKind.JoinSource
                    || (position.Kind == SqlCaretKind.Member && string.IsNullOrEmpty(position.Qualifier))))
            {
                // A new alias is being named.
                context.Suppress = true;
            }
            else if (context.StatementKind == "DECLARE" && open.Count == 0 && previous != null && (previous.Is("DECLARE") || previous.Text == ","))
            {
                // A new variable is being named.
                context.Suppress = true;
            }
            // Any of the three suppress cases ends classification. BuildCandidates then returns
            // nothing.
            if (context.Suppress) return;

            // Positions where a data type is expected: after AS in a cast, right after CONVERT(,
            // after a variable name in a declaration, after RETURNS, and after a column name
            // inside a TABLE column list. For example, "DECLARE @t TABLE (Id " has one open
            // parenthesis, Id as previous and "(" before it.
            if ((inCast && previous.Is("AS"))
                || (previous != null && previous.Text == "(" && callee != null && ConvertWords.Contains(callee.Text))
                || (IsVariableName(previous) && InDeclaration(context.StatementKind, head, beforePrevious))
                || (previous != null && previous.Is("RETURNS"))
                || (open.Count == 1 && previous != null && previous.Kind == SqlTokenKind.Identifier && !IsVariableName(previous)
                    && beforePrevious != null && (beforePrevious.Text == "(" || beforePrevious.Text == ",")
                    && callee != null && (callee.Is("TABLE") || (nameLeader != null && nameLeader.Is("TABLE")))))
            {
                context.Kind = CompletionContextKind.DataType;
                return;
            }

            // In "INSERT INTO t (" the caret is in the target's column list, whose columns are
            // listed unqualified.
            if (calleeIsName && nameLeader != null && (nameLeader.Is("INTO") || nameLeader.Is("INSERT")) && context.StatementKind == "INSERT")
            {
                context.Kind = CompletionContextKind.ColumnList;
                // The target name is rebuilt from the tokens between nameStart and the
                // parenthesis, unquoted and joined with dots. "[dbo].[Order Items]" gives
                // "dbo.Order Items".
                context.TargetObject = string.Concat(head.Skip(nameStart).Take(parenthesis - nameStart).Select(t => t.Text == "." ? "." : SqlTokenizer.Unquote(t)));
                return;
            }

            bool qualified = !string.IsNullOrEmpty(position.Qualifier);
            // Directly after EXEC or EXECUTE a procedure name is expected. BuildCandidates lists
            // procedures because TargetObject stays empty.
            if (previous != null && (previous.Is("EXEC") || previous.Is("EXECUTE")))
            {
                context.Kind = CompletionContextKind.Execute;
                return;
            }
            // Later in an EXEC statement, once the procedure name is complete before the word
            // being typed, that procedure's parameters are offered.
            if (!qualified && (context.StatementKind == "EXEC" || context.StatementKind == "EXECUTE"))
            {
                SqlTargetReference procedure = SqlTargetScanner.Find(context.MaskedStatement, 0, wordStart);
                // The procedure name must end before wordStart. Otherwise the caret is still on
                // the name itself, and the kind from the resolver is kept.
                if (procedure != null && procedure.Kind == SqlTargetKind.Exec && procedure.Start + procedure.Length < wordStart)
                {
                    context.Kind = CompletionContextKind.Execute;
                    context.TargetObject = procedure.Name;
                    return;
                }
            }

            // An unqualified word starting with '@' is a variable or a @@ system function.
            if (!qualified && prefix.StartsWith("@", StringComparison.Ordinal))
            {
                context.Kind = CompletionContextKind.Variable;
                return;
            }

            // For "qualifier." the qualifier is matched first as an alias key, then against alias
            // targets and local objects. If nothing matches, TargetObject stays empty and
            // Members() reads the qualifier as a schema.
            if (context.Kind == CompletionContextKind.Member)
            {
                // An alias (or a source's own name) gives the object whose columns are listed;
                // anything else is read as a schema when the candidates are built.
                string target;
                if (context.Aliases.TryGetValue(position.Qualifier, out target))
                {
                    context.TargetObject = target;
                }
                else
                {
                    string normalized = DatabaseIdentifier.NormalizeSqlServer(position.Qualifier);
                    // The qualifier matches an alias target in either direction, so "dbo.Orders."
                    // finds a source written "Orders", and "Orders." finds one written
                    // "dbo.Orders".
                    if (context.Aliases.Values.Any(v => ObjectMatches(v, normalized) || ObjectMatches(position.Qualifier, DatabaseIdentifier.NormalizeSqlServer(v)))
                        || FindObject(position.Qualifier, context.LocalObjects, null) != null)
                    {
                        context.TargetObject = position.Qualifier;
                    }
                }
            }
        }

        /// <summary>
        /// Maps resolver positions to context kinds. MergeSource is listed like a data source, a
        /// join source becomes JoinCondition, and an unqualified Member becomes AfterSource.
        /// Unmapped positions become General.
        /// </summary>
        private static CompletionContextKind KindOf(SqlCaretPosition position)
        {
            switch (position.Kind)
            {
                case SqlCaretKind.StatementStart: return CompletionContextKind.StatementStart;
                case SqlCaretKind.SelectList: return CompletionContextKind.SelectList;
                case SqlCaretKind.DataSource:
                case SqlCaretKind.MergeSource: return CompletionContextKind.DataSource;
                case SqlCaretKind.Join: return CompletionContextKind.Join;
                case SqlCaretKind.JoinSource: return CompletionContextKind.JoinCondition;
                case SqlCaretKind.Member:
                    return string.IsNullOrEmpty(position.Qualifier) ? CompletionContextKind.AfterSource : CompletionContextKind.Member;
                case SqlCaretKind.Predicate: return CompletionContextKind.Predicate;
                case SqlCaretKind.GroupBy: return CompletionContextKind.GroupBy;
                case SqlCaretKind.OrderBy: return CompletionContextKind.OrderBy;
                default: return CompletionContextKind.General;
            }
        }

        private static bool IsVariableName(SqlToken token)
        {
            return token != null && token.Text.StartsWith("@", StringComparison.Ordinal) && !token.Text.StartsWith("@@", StringComparison.Ordinal);
        }

        /// <summary>
        /// True after "DECLARE @x" or ", @y" in a DECLARE, and after a parameter name in the header
        /// of CREATE/ALTER PROCEDURE or FUNCTION (before its AS).
        /// </summary>
        private static bool InDeclaration(string statementKind, List<SqlToken> head, SqlToken beforeVariable)
        {
            // In a DECLARE, only a variable that directly follows DECLARE or a comma is being
            // declared. "@a" in "SET x = @a" does not count.
            if (statementKind == "DECLARE")
                return beforeVariable != null && (beforeVariable.Is("DECLARE") || beforeVariable.Text == ",");
            if (statementKind != "CREATE" && statementKind != "ALTER") return false;
            // The routine keyword must be among the first four tokens, as in "CREATE OR ALTER
            // PROCEDURE" where it sits at index 3. Otherwise this is not a routine header.
            int routine = head.FindIndex(t => t.Is("PROC") || t.Is("PROCEDURE") || t.Is("FUNCTION"));
            if (routine < 0 || routine > 3) return false;
            int depth = 0;
            // A top-level AS that does not follow a variable name ends the header, and the routine
            // body starts there. "@p AS int" does not end it, because that AS follows the
            // parameter name.
            for (int i = routine + 1; i < head.Count; i++)
            {
                if (head[i].Text == "(") depth++;
                else if (head[i].Text == ")") depth--;
                else if (depth <= 0 && head[i].Is("AS") && !IsVariableName(head[i - 1])) return false;
            }
            return true;
        }

        /// <summary>
        /// True when the caret sits inside a comment or a string literal, or at the end of a line
        /// comment or of one that is not closed yet.
        /// </summary>
        private static bool InsideCommentOrString(string statement, int caret)
        {
            // The raw statement is tokenized here, not the masked one, because comment and string
            // tokens are what this check looks for.
            foreach (SqlToken token in SqlTokenizer.Tokenize(statement))
            {
                // Tokens that start at or after the caret cannot contain it.
                if (token.Start >= caret) break;
                if (token.Kind != SqlTokenKind.Comment && token.Kind != SqlTokenKind.String) continue;
                if (caret < token.End) return true;
                // A token that ends before the caret does not contain it.
                if (caret > token.End) continue;
                if (token.Kind == SqlTokenKind.Comment)
                    return token.Text.StartsWith("--", StringComparison.Ordinal) || token.Text.Length < 4 || !token.Text.EndsWith("*/", StringComparison.Ordinal);
                // A literal is closed when its quotes pair up: 'it''s' has four.
                return token.Text.Count(c => c == '\'') % 2 != 0;
            }
            return false;
        }

        /// <summary>
        /// Parses with the parser of the compatibility level and records the parse errors as
        /// diagnostics. Null when the parser throws.
        /// </summary>
        private static TSqlFragment Parse(string sql, int compatibilityLevel, CompletionContext context)
        {
            try
            {
                IList<ParseError> errors;
                // The tree is kept even when errors are reported, so a statement that is still
                // being written still gives a partial tree for analysis.
                TSqlFragment fragment = ParserFor(compatibilityLevel).Parse(new StringReader(sql), out errors);
                foreach (ParseError error in errors ?? new List<ParseError>())
                {
                    // Each parse error becomes a diagnostic with code "SQL" plus the error number.
                    // It has length 1 at its offset, or 0 when the offset is at or past the end of
                    // the text.
                    context.Diagnostics.Add(new SqlEditorDiagnostic
                    {
                        Code = "SQL" + error.Number,
                        Message = error.Message,
                        Offset = error.Offset,
                        Length = error.Offset < sql.Length ? 1 : 0
                    });
                }
                // Set from the diagnostic count after the errors are added.
                context.HasParseErrors = context.Diagnostics.Count > 0;
                return fragment;
            }
            catch (Exception)
            {
                // A throwing parser gives no tree, and the context is marked as having parse
                // errors.
                context.HasParseErrors = true;
                return null;
            }
        }

        /// <summary>
        /// Picks the newest parser not above the level. Level 0, negative or 170 and above get
        /// TSql170Parser, 155 gets TSql150Parser, and anything below 110 gets TSql100Parser.
        /// </summary>
        private static TSqlParser ParserFor(int compatibilityLevel)
        {
            // Quoted identifiers are on, as in SqlCaretPositionResolver.
            if (compatibilityLevel <= 0 || compatibilityLevel >= 170) return new TSql170Parser(true);
            if (compatibilityLevel >= 160) return new TSql160Parser(true);
            if (compatibilityLevel >= 150) return new TSql150Parser(true);
            if (compatibilityLevel >= 140) return new TSql140Parser(true);
            if (compatibilityLevel >= 130) return new TSql130Parser(true);
            if (compatibilityLevel >= 120) return new TSql120Parser(true);
            if (compatibilityLevel >= 110) return new TSql110Parser(true);
            return new TSql100Parser(true);
        }

        /// <summary>
        /// Column names the statement references; names inside GROUP BY are also kept apart. The
        /// name at the caret is still being typed and is skipped.
        /// </summary>
        private sealed class ColumnNameCollector : TSqlFragmentVisitor
        {
            /// <summary>
            /// Caret offset within the parsed statement, used to skip the identifier being typed.
            /// </summary>
            private readonly int caret;
            /// <summary>
            /// Depth of GroupByClause nodes being visited. It is incremented around the base visit,
            /// so columns inside any GROUP BY, nested ones included, also go to Grouped.
            /// </summary>
            private int grouping;

            public ColumnNameCollector(int caret)
            {
                this.caret = caret;
            }

            public List<string> Referenced { get; } = new List<string>();
            public List<string> Grouped { get; } = new List<string>();

            public override void ExplicitVisit(GroupByClause node)
            {
                grouping++;
                base.ExplicitVisit(node);
                grouping--;
            }

            /// <summary>
            /// Only the last part of a multipart name is kept: "o.CustomerId" records CustomerId.
            /// </summary>
            public override void Visit(ColumnReferenceExpression node)
            {
                MultiPartIdentifier name = node.MultiPartIdentifier;
                if (name == null || name.Identifiers.Count == 0) return;
                Identifier last = name.Identifiers[name.Identifiers.Count - 1];
                // An identifier whose span holds the caret, including its end offset, is the word
                // being typed and is skipped.
                if (last.StartOffset <= caret && caret <= last.StartOffset + last.FragmentLength) return;
                // Names are kept once, ignoring case, in their first spelling.
                if (!Referenced.Contains(last.Value, StringComparer.OrdinalIgnoreCase)) Referenced.Add(last.Value);
                if (grouping > 0 && !Grouped.Contains(last.Value, StringComparer.OrdinalIgnoreCase)) Grouped.Add(last.Value);
            }
        }

        // ------------------------------------------------------------------ script objects

        /// <summary>
        /// The #temp tables that text[startOffset, endOffset) leaves in the session, in the order
        /// they were created: CREATE TABLE #t (…) and SELECT … INTO #t, less those dropped again.
        /// endOffset below zero means the end of the text. metadata (may be null) supplies the
        /// columns a SELECT * INTO copies from database tables.
        /// </summary>
        public static List<DatabaseObjectMetadata> CollectSessionLocalObjects(string text, int startOffset, MetadataSnapshot metadata, int endOffset)
        {
            List<DatabaseObjectMetadata> objects = new List<DatabaseObjectMetadata>();
            if (string.IsNullOrEmpty(text)) return objects;
            // The start is clamped into the text. With endOffset -1 the scan runs to the end of
            // the text. An endOffset below the start gives an empty range and so no objects.
            int start = Math.Max(0, Math.Min(startOffset, text.Length));
            int end = endOffset < 0 ? text.Length : Math.Max(start, Math.Min(endOffset, text.Length));
            // Offsets of tokens and SELECT … INTO references are relative to this substring, so
            // the dictionary lookup below compares like with like.
            string masked = SqlTextContext.MaskCommentsAndStrings(text.Substring(start, end - start));
            List<SqlToken> tokens = Significant(masked);
            // SELECT … INTO references keyed by the offset of their SELECT. Only the first
            // reference found for an offset is kept.
            Dictionary<int, SelectIntoReference> selectInto = new Dictionary<int, SelectIntoReference>();
            foreach (SelectIntoReference reference in SqlSelectIntoScanner.Find(masked))
            {
                if (!selectInto.ContainsKey(reference.Index)) selectInto[reference.Index] = reference;
            }

            for (int i = 0; i < tokens.Count; i++)
            {
                SqlToken token = tokens[i];
                SelectIntoReference into;
                // Objects are read in script order, so a later CREATE or SELECT INTO of the same
                // name replaces the earlier one, and a DROP removes it.
                if (token.Is("SELECT") && selectInto.TryGetValue(token.Start, out into))
                {
                    // The objects made so far are passed along, so "SELECT * INTO #b FROM #a"
                    // copies the columns of an earlier #a.
                    Replace(objects, LocalTable(into.Name, SelectIntoColumns(masked, into, objects, metadata)));
                }
                else if (token.Is("CREATE") && i + 3 < tokens.Count && tokens[i + 1].Is("TABLE")
                    && tokens[i + 2].Text.StartsWith("#", StringComparison.Ordinal) && tokens[i + 3].Text == "(")
                {
                    Replace(objects, LocalTable(tokens[i + 2].Text, ColumnDefinitions(tokens, i + 3)));
                }
                else if (token.Is("DROP") && i + 1 < tokens.Count && tokens[i + 1].Is("TABLE"))
                {
                    // Skips an optional IF EXISTS and then steps two tokens at a time through "a,
                    // b, c", stopping at the first name not followed by a comma.
                    int j = i + 2;
                    if (j + 1 < tokens.Count && tokens[j].Is("IF") && tokens[j + 1].Is("EXISTS")) j += 2;
                    for (; j < tokens.Count; j += 2)
                    {
                        string dropped = tokens[j].Text;
                        // Removes by the token text as written, ignoring case.
                        objects.RemoveAll(o => string.Equals(o.Name, dropped, StringComparison.OrdinalIgnoreCase));
                        if (j + 1 >= tokens.Count || tokens[j + 1].Text != ",") break;
                    }
                }
            }
            return objects;
        }

        /// <summary>
        /// Variables declared in batchText, in order: DECLARE lists (a table variable has type
        /// TABLE) and the parameters of a CREATE/ALTER PROCEDURE or FUNCTION header. Types are kept
        /// as written, with their length: "nvarchar(50)".
        /// </summary>
        public static List<DeclaredVariableInfo> CollectDeclaredVariables(string batchText)
        {
            List<DeclaredVariableInfo> variables = new List<DeclaredVariableInfo>();
            if (string.IsNullOrEmpty(batchText)) return variables;
            // Comments are dropped here, while string literals stay as single tokens, so commas
            // and words inside them do not break a declaration.
            List<SqlToken> tokens = Significant(batchText);
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Is("DECLARE"))
                {
                    // ReadVariables returns the index after the list. Subtracting one lets the
                    // loop increment land on that token.
                    i = ReadVariables(tokens, i + 1, variables) - 1;
                }
                else if ((tokens[i].Is("CREATE") || tokens[i].Is("ALTER")) && i + 2 < tokens.Count
                    && (tokens[i + 1].Is("PROC") || tokens[i + 1].Is("PROCEDURE") || tokens[i + 1].Is("FUNCTION")))
                {
                    // j starts at the routine name and skips "schema." parts. For "dbo.MyProc", j
                    // moves onto MyProc, and the j++ below steps past it.
                    int j = i + 2;
                    while (j + 2 < tokens.Count && tokens[j + 1].Text == ".") j += 2;
                    j++;
                    // Parameters may be wrapped in parentheses. ReadVariables stops at the first
                    // token that is not a @name, so a routine without parameters adds nothing.
                    if (j < tokens.Count && tokens[j].Text == "(") j++;
                    i = ReadVariables(tokens, j, variables) - 1;
                }
            }
            return variables;
        }

        /// <summary>
        /// Reads "@name [AS] type [= value] [OUTPUT]" items separated by commas from index, and
        /// returns the index after the list.
        /// </summary>
        private static int ReadVariables(List<SqlToken> tokens, int index, List<DeclaredVariableInfo> into)
        {
            int i = index;
            // Each round reads one "@name [AS] type" item. The loop ends at the first token that
            // is not a user variable name.
            while (i < tokens.Count && IsVariableName(tokens[i]))
            {
                string name = tokens[i].Text;
                i++;
                if (i < tokens.Count && tokens[i].Is("AS")) i++;
                // The type is read first. The loop below then skips any default value or options
                // after it.
                into.Add(new DeclaredVariableInfo { Name = name, Type = ReadType(tokens, ref i) });
                // The default value and options run to the next comma or the end of the list.
                int depth = 0;
                // Stops at a top-level comma, a semicolon, a closing parenthesis at depth 0 (the
                // end of a parameter list) or a stop word. In "DECLARE @a int = 1 SELECT …" it
                // stops at SELECT.
                for (; i < tokens.Count; i++)
                {
                    string text = tokens[i].Text;
                    if (text == "(") depth++;
                    else if (text == ")") { if (depth == 0) break; depth--; }
                    else if (depth == 0 && (text == "," || text == ";" || DeclarationStops.Contains(text))) break;
                }
                // A comma leads to the next variable of the same list. Anything else ends the
                // list.
                if (i < tokens.Count && tokens[i].Text == ",") { i++; continue; }
                break;
            }
            return i;
        }

        /// <summary>
        /// A type name, dotted if qualified, with its "(…)" arguments; TABLE drops the column list
        /// that follows it. Moves index past the type.
        /// </summary>
        private static string ReadType(List<SqlToken> tokens, ref int index)
        {
            // No type is written when the name is followed directly by a comma or "=", or by
            // nothing. The type is then empty.
            if (index >= tokens.Count || tokens[index].Text == "," || tokens[index].Text == "=") return string.Empty;
            string type = SqlTokenizer.Unquote(tokens[index]);
            index++;
            // Dotted type names such as "dbo.MyType" are joined part by part, unquoted.
            while (index + 1 < tokens.Count && tokens[index].Text == ".")
            {
                type += "." + SqlTokenizer.Unquote(tokens[index + 1]);
                index += 2;
            }
            if (index < tokens.Count && tokens[index].Text == "(")
            {
                int close = MatchingParenthesis(tokens, index);
                int end = close < 0 ? tokens.Count : close;
                if (!type.Equals("TABLE", StringComparison.OrdinalIgnoreCase))
                    type += "(" + string.Concat(tokens.Skip(index + 1).Take(end - index - 1).Select(t => t.Text)) + ")";
                // An unclosed "(" consumes the rest of the tokens.
                index = close < 0 ? tokens.Count : close + 1;
            }
            return type;
        }

        /// <summary>
        /// Column definitions of "CREATE TABLE t (…)" from the opening parenthesis; constraints and
        /// indexes in the list are skipped.
        /// </summary>
        private static List<ColumnMetadata> ColumnDefinitions(List<SqlToken> tokens, int open)
        {
            List<ColumnMetadata> columns = new List<ColumnMetadata>();
            // An unclosed column list runs to the end of the tokens.
            int close = MatchingParenthesis(tokens, open);
            int limit = close < 0 ? tokens.Count : close;
            int itemStart = open + 1, depth = 0;
            // The loop runs one step past the last token so the final item, which has no comma
            // after it, is still handled at the closing parenthesis or at the end.
            for (int i = open + 1; i <= limit; i++)
            {
                if (i < limit)
                {
                    if (tokens[i].Text == "(") depth++;
                    else if (tokens[i].Text == ")") depth--;
                    // Only top-level commas end an item. Commas in "decimal(10,2)" or in
                    // constraint arguments are skipped.
                    if (depth != 0 || tokens[i].Text != ",") continue;
                }
                // Items whose first token is not of identifier kind are skipped, and so is an item
                // led by PERIOD.
                if (itemStart < i && tokens[itemStart].Kind == SqlTokenKind.Identifier && !tokens[itemStart].Is("PERIOD"))
                {
                    int next = itemStart + 1;
                    // A computed column "c AS a + b" gets an empty type.
                    string type = next < i && !tokens[next].Is("AS") ? ReadType(tokens, ref next) : string.Empty;
                    bool nullable = true;
                    for (int k = itemStart + 1; k < i; k++)
                    {
                        // PRIMARY or NOT NULL anywhere in the item makes the column non-nullable:
                        // "Id int NOT NULL" gives false, and "Id int PRIMARY KEY" does too.
                        if (tokens[k].Is("PRIMARY") || (tokens[k].Is("NOT") && k + 1 < i && tokens[k + 1].Is("NULL"))) nullable = false;
                    }
                    // Ordinals count the accepted columns from 1, so skipped constraint items
                    // leave no gaps.
                    columns.Add(NewColumn(SqlTokenizer.Unquote(tokens[itemStart]), type, nullable, columns.Count + 1));
                }
                itemStart = i + 1;
            }
            return columns;
        }

        /// <summary>
        /// Column names a SELECT … INTO produces; * and alias.* copy the columns of the sources,
        /// found among the objects already created or in the metadata.
        /// </summary>
        private static List<ColumnMetadata> SelectIntoColumns(string masked, SelectIntoReference reference,
            List<DatabaseObjectMetadata> known, MetadataSnapshot metadata)
        {
            List<ColumnMetadata> columns = new List<ColumnMetadata>();
            SqlScopeTree tree = null;
            foreach (SelectItem item in SelectItems(reference.SelectList))
            {
                // A named item adds an untyped, nullable column. A bare expression adds nothing,
                // so later columns take the next ordinal.
                if (!item.IsStar)
                {
                    if (item.Name != null) columns.Add(NewColumn(item.Name, string.Empty, true, columns.Count + 1));
                    continue;
                }
                // The scope tree is built only once, when the first star item is met.
                if (tree == null)
                {
                    SqlDocumentModel model = SqlDocumentModel.Create(masked);
                    tree = model.ScopeOf(model.StatementAt(reference.Index));
                }
                foreach (SqlSource source in tree.ReferenceSourcesAt(reference.Index))
                {
                    // "o.*" copies only the sources that match o, while a bare "*" copies all
                    // visible sources.
                    if (item.Qualifier != null && !source.Matches(item.Qualifier)) continue;
                    // Temp tables already created in the script are searched before the snapshot.
                    DatabaseObjectMetadata from = FindObject(source.ObjectName, known, metadata);
                    if (from == null) continue;
                    foreach (ColumnMetadata column in from.Columns)
                    {
                        // Each source column is copied with its type details and renumbered after
                        // the columns gathered so far.
                        columns.Add(new ColumnMetadata
                        {
                            Name = column.Name,
                            DataType = column.DataType,
                            MaxLength = column.MaxLength,
                            Precision = column.Precision,
                            Scale = column.Scale,
                            IsNullable = column.IsNullable,
                            Ordinal = columns.Count + 1
                        });
                    }
                }
            }
            return columns;
        }

        /// <summary>
        /// CTEs of a statement that starts with WITH, with the columns their list names or their
        /// query's select list gives.
        /// </summary>
        private static List<DatabaseObjectMetadata> CommonTableExpressions(List<SqlToken> tokens, string masked)
        {
            List<DatabaseObjectMetadata> ctes = new List<DatabaseObjectMetadata>();
            // Only a statement whose first token is WITH has CTEs.
            if (tokens.Count == 0 || !tokens[0].Is("WITH")) return ctes;
            int i = 1;
            // Each round reads "name [(columns)] AS ( body )". Reading stops at the first part
            // that does not fit this shape.
            while (i < tokens.Count && tokens[i].Kind == SqlTokenKind.Identifier)
            {
                List<ColumnMetadata> columns = new List<ColumnMetadata>();
                string name = SqlTokenizer.Unquote(tokens[i]);
                i++;
                if (i < tokens.Count && tokens[i].Text == "(")
                {
                    int close = MatchingParenthesis(tokens, i);
                    // An unclosed column list stops the reading, and the CTE being read is not
                    // added.
                    if (close < 0) break;
                    // Only identifier tokens inside the list become columns, so commas are
                    // skipped.
                    foreach (SqlToken column in tokens.Skip(i + 1).Take(close - i - 1).Where(t => t.Kind == SqlTokenKind.Identifier))
                        columns.Add(NewColumn(SqlTokenizer.Unquote(column), string.Empty, true, columns.Count + 1));
                    i = close + 1;
                }
                // The name must be followed by AS and "(". Otherwise reading stops and the CTE is
                // not added.
                if (i + 1 >= tokens.Count || !tokens[i].Is("AS") || tokens[i + 1].Text != "(") break;
                // The body may still be unclosed while it is being written, and bodyEnd is then
                // -1.
                int bodyEnd = MatchingParenthesis(tokens, i + 1);
                int body = i + 2;
                // Columns come from the body's select list only when no column list was written
                // and the body starts with SELECT.
                if (columns.Count == 0 && body < tokens.Count && tokens[body].Is("SELECT"))
                {
                    int limit = bodyEnd < 0 ? tokens.Count : bodyEnd;
                    int listEnd = body + 1, depth = 0;
                    // The select list ends at the first top-level FROM, WHERE, GROUP, ORDER, UNION
                    // or INTO, or at the body's end.
                    for (; listEnd < limit; listEnd++)
                    {
                        SqlToken token = tokens[listEnd];
                        if (token.Text == "(") depth++;
                        else if (token.Text == ")") depth--;
                        else if (depth == 0 && (token.Is("FROM") || token.Is("WHERE") || token.Is("GROUP") || token.Is("ORDER") || token.Is("UNION") || token.Is("INTO"))) break;
                    }
                    int textEnd = listEnd < tokens.Count ? tokens[listEnd].Start : masked.Length;
                    // The text between SELECT and the stop word is parsed as items. "SELECT Id,
                    // Name AS N FROM t" gives the columns Id and N.
                    foreach (SelectItem item in SelectItems(masked.Substring(tokens[body].End, textEnd - tokens[body].End)))
                    {
                        if (!item.IsStar && item.Name != null) columns.Add(NewColumn(item.Name, string.Empty, true, columns.Count + 1));
                    }
                }
                // The CTE is added even with no columns, so it is still offered as a source.
                ctes.Add(LocalTable(name, columns));
                // Another CTE follows only after a comma right behind the closed body.
                if (bodyEnd < 0 || bodyEnd + 1 >= tokens.Count || tokens[bodyEnd + 1].Text != ",") break;
                i = bodyEnd + 2;
            }
            return ctes;
        }

        /// <summary>
        /// One select-list item. Name is null for a bare expression, and IsStar marks "*" or "q.*",
        /// with the qualifier in Qualifier.
        /// </summary>
        private sealed class SelectItem
        {
            public string Name;
            public bool IsStar;
            public string Qualifier;
        }

        /// <summary>
        /// The items of a select list with the column name each one produces: "a.b" gives b,
        /// "x AS y", "x y" and "y = x" give y, a bare expression gives none.
        /// </summary>
        private static List<SelectItem> SelectItems(string selectList)
        {
            List<SelectItem> items = new List<SelectItem>();
            List<SqlToken> tokens = Significant(selectList);
            int start = 0;
            // DISTINCT, ALL and TOP (n) [PERCENT] [WITH TIES] lead the list, not its first item.
            if (start < tokens.Count && (tokens[start].Is("DISTINCT") || tokens[start].Is("ALL"))) start++;
            if (start < tokens.Count && tokens[start].Is("TOP"))
            {
                start++;
                // "TOP (n)" moves start to the closing parenthesis. Math.Max keeps start in place
                // if there is no closing one. The increment below then steps past ")" or past the
                // bare number in "TOP 10".
                if (start < tokens.Count && tokens[start].Text == "(") start = Math.Max(start, MatchingParenthesis(tokens, start));
                start++;
                if (start < tokens.Count && tokens[start].Is("PERCENT")) start++;
                if (start + 1 < tokens.Count && tokens[start].Is("WITH") && tokens[start + 1].Text.Equals("TIES", StringComparison.OrdinalIgnoreCase)) start += 2;
            }
            int depth = 0;
            // The loop runs to tokens.Count inclusive so the last item, which has no comma after
            // it, is flushed.
            for (int i = start; i <= tokens.Count; i++)
            {
                if (i < tokens.Count)
                {
                    if (tokens[i].Text == "(") depth++;
                    else if (tokens[i].Text == ")") depth--;
                    if (depth != 0 || tokens[i].Text != ",") continue;
                }
                List<SqlToken> item = tokens.GetRange(start, i - start);
                start = i + 1;
                // An empty item, as in ",,", adds nothing.
                if (item.Count == 0) continue;
                SqlToken last = item[item.Count - 1];
                SqlToken previous = item.Count > 1 ? item[item.Count - 2] : null;
                if (last.Text == "*")
                {
                    // "*" gives a star without qualifier, and "o.*" gives one with qualifier o.
                    items.Add(new SelectItem { IsStar = true, Qualifier = item.Count >= 3 && previous.Text == "." ? SqlTokenizer.Unquote(item[item.Count - 3]) : null });
                }
                else if (item.Count >= 3 && item[1].Text == "=" && item[0].Kind == SqlTokenKind.Identifier && !item[0].Text.StartsWith("@", StringComparison.Ordinal))
                {
                    items.Add(new SelectItem { Name = SqlTokenizer.Unquote(item[0]) });
                }
                else if (last.Kind == SqlTokenKind.Identifier && !last.Text.StartsWith("@", StringComparison.Ordinal)
                    && (previous == null || previous.Text == "." || previous.Is("AS") || previous.Text == ")" || previous.Is("END")
                        || previous.Kind == SqlTokenKind.Identifier || previous.Kind == SqlTokenKind.Number || previous.Kind == SqlTokenKind.String))
                {
                    items.Add(new SelectItem { Name = SqlTokenizer.Unquote(last) });
                }
                else
                {
                    // Any other item, such as "a + b", produces no name but still counts as an
                    // item.
                    items.Add(new SelectItem());
                }
            }
            return items;
        }

        private static DatabaseObjectMetadata LocalTable(string name, List<ColumnMetadata> columns)
        {
            DatabaseObjectMetadata table = new DatabaseObjectMetadata { Name = name, Kind = CompletionItemKind.Table };
            if (columns != null) table.Columns.AddRange(columns);
            return table;
        }

        /// <summary>
        /// Re-creating a table of the same name, ignoring case, removes the earlier one and puts
        /// the new one at the end of the list.
        /// </summary>
        private static void Replace(List<DatabaseObjectMetadata> objects, DatabaseObjectMetadata created)
        {
            objects.RemoveAll(o => string.Equals(o.Name, created.Name, StringComparison.OrdinalIgnoreCase));
            objects.Add(created);
        }

        /// <summary>
        /// A column from a written type: the length of char and binary types and the precision of
        /// decimal go to their fields (nvarchar(50) stores 100 bytes), any other "(…)" stays in the
        /// type name.
        /// </summary>
        private static ColumnMetadata NewColumn(string name, string type, bool nullable, int ordinal)
        {
            ColumnMetadata column = new ColumnMetadata { Name = name, DataType = type, IsNullable = nullable, Ordinal = ordinal };
            // A type without "(" is stored as written, and length and precision stay unset.
            int open = (type ?? string.Empty).IndexOf('(');
            if (open < 0) return column;
            string baseType = type.Substring(0, open).Trim();
            string arguments = type.Substring(open + 1).TrimEnd(')').Trim();
            string lower = baseType.ToLowerInvariant();
            // For char and binary types the base name is kept, "max" gives -1, and a number gives
            // the byte length. Types starting with n are doubled, so nvarchar(50) gives 100. The
            // result is capped at short.MaxValue.
            if (lower.Contains("char") || lower.Contains("binary"))
            {
                int length;
                column.DataType = baseType;
                if (arguments.Equals("max", StringComparison.OrdinalIgnoreCase)) column.MaxLength = -1;
                else if (int.TryParse(arguments, out length)) column.MaxLength = (short)Math.Min(short.MaxValue, lower.StartsWith("n", StringComparison.Ordinal) ? length * 2 : length);
            }
            else if (lower == "decimal" || lower == "numeric")
            {
                // decimal(10,2) gives precision 10 and scale 2. Parts that do not parse as a byte
                // are left unset.
                string[] parts = arguments.Split(',');
                byte precision, scale;
                column.DataType = baseType;
                if (byte.TryParse(parts[0].Trim(), out precision)) column.Precision = precision;
                if (parts.Length > 1 && byte.TryParse(parts[1].Trim(), out scale)) column.Scale = scale;
            }
            return column;
        }

        // ------------------------------------------------------------------ candidates

        /// <summary>
        /// Every candidate for the context, unfiltered. settings null reads the current completion
        /// settings. A suppressed or null context gives an empty list.
        /// </summary>
        public static List<CompletionItem> BuildCandidates(CompletionContext context, MetadataSnapshot metadata,
            SettingsManager.SqlCompletionSettings settings = null)
        {
            // The list is handed to the CandidateList, whose Add appends to it, and it is returned
            // after the switch.
            List<CompletionItem> items = new List<CompletionItem>();
            if (context == null || context.Suppress) return items;
            // A null snapshot is replaced by the empty snapshot. Null settings are read from the
            // settings store.
            CandidateList list = new CandidateList(context, metadata ?? MetadataSnapshot.Empty,
                settings ?? SettingsManager.GetSqlCompletionSettings(), items);
            switch (context.Kind)
            {
                case CompletionContextKind.StatementStart:
                    list.Keywords(KeywordScore, SqlStatementWindow.Starters);
                    list.Snippets();
                    break;
                case CompletionContextKind.SelectList:
                    list.ColumnsInScope();
                    list.Aliases();
                    list.Variables();
                    list.Functions(false);
                    list.Keywords(KeywordScore, "DISTINCT", "TOP", "CASE", "NULL", "FROM", "INTO");
                    break;
                case CompletionContextKind.DataSource:
                case CompletionContextKind.Join:
                    list.Sources(null);
                    list.Variables();
                    break;
                case CompletionContextKind.AfterSource:
                case CompletionContextKind.JoinCondition:
                    // ON is scored 20 above AS and the source followers, so it comes first when a
                    // join still needs its condition.
                    if (context.AwaitingJoinPredicate) list.Keywords(ContextKeywordScore + 20, "ON");
                    // AS is offered only while the source has no alias written yet.
                    if (!context.TableAliasWritten) list.Keywords(ContextKeywordScore, "AS");
                    list.Keywords(ContextKeywordScore, SourceFollowers);
                    break;
                case CompletionContextKind.Member:
                    list.Members();
                    break;
                case CompletionContextKind.Predicate:
                    list.Predicate();
                    break;
                case CompletionContextKind.GroupBy:
                    list.ColumnsInScope();
                    list.Aliases();
                    list.Variables();
                    list.Functions(false);
                    list.Keywords(KeywordScore, "HAVING", "ORDER BY");
                    break;
                case CompletionContextKind.OrderBy:
                    list.ColumnsInScope();
                    list.SelectAliases();
                    list.Aliases();
                    list.Variables();
                    list.Functions(false);
                    list.Keywords(ContextKeywordScore, "ASC", "DESC");
                    break;
                case CompletionContextKind.Variable:
                    list.Variables();
                    list.Functions(true);
                    break;
                case CompletionContextKind.Execute:
                    // Without a procedure name, procedures are listed. Once the name is known, its
                    // parameters and the declared variables are offered.
                    if (string.IsNullOrEmpty(context.TargetObject))
                    {
                        list.Objects(o => o.Kind == CompletionItemKind.Procedure, false, ObjectScore);
                    }
                    else
                    {
                        list.Parameters(context.TargetObject);
                        list.Variables();
                    }
                    break;
                case CompletionContextKind.DataType:
                    list.Types();
                    break;
                case CompletionContextKind.ColumnList:
                    // The INSERT target is resolved through the script's objects and the snapshot,
                    // and its columns are listed unqualified.
                    list.ColumnsOf(list.Resolve(context.TargetObject), null, false);
                    break;
                default:
                    // Inside a function call's arguments only expressions belong.
                    if (context.ArgumentIndex < 0)
                    {
                        list.Keywords(KeywordScore, SqlStatementWindow.Starters);
                        list.Keywords(KeywordScore, GeneralKeywords);
                    }
                    list.ColumnsInScope();
                    list.Variables();
                    list.Functions(false);
                    list.Snippets();
                    break;
            }
            return items;
        }

        /// <summary>
        /// Collects the candidates of one context; each Add* appends one kind of item once.
        /// </summary>
        private sealed class CandidateList
        {
            private readonly CompletionContext context;
            private readonly MetadataSnapshot metadata;
            private readonly SettingsManager.SqlCompletionSettings settings;
            private readonly List<CompletionItem> items;
            /// <summary>
            /// Keys already added, ignoring case. They combine the item key with the source owner
            /// and the object's qualified name, so a column shared by two aliases is kept once for
            /// each alias.
            /// </summary>
            private readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private readonly string scope;

            public CandidateList(CompletionContext context, MetadataSnapshot metadata,
                SettingsManager.SqlCompletionSettings settings, List<CompletionItem> items)
            {
                this.context = context;
                this.metadata = metadata;
                this.settings = settings;
                this.items = items;
                // The context's metadata scope wins over the snapshot's when it is set.
                scope = string.IsNullOrEmpty(context.MetadataScope) ? metadata.Scope : context.MetadataScope;
            }

            public DatabaseObjectMetadata Resolve(string name)
            {
                return FindObject(name, context.LocalObjects, metadata);
            }

            public void Keywords(int score, params string[] words)
            {
                Keywords(score, (IEnumerable<string>)words);
            }

            public void Keywords(int score, IEnumerable<string> words)
            {
                foreach (string word in words)
                    Add(new CompletionItem { DisplayText = word, InsertText = word, Kind = CompletionItemKind.Keyword, Score = score });
            }

            public void Snippets()
            {
                // Snippets are added only when Analyze enabled them for this context.
                if (!context.SnippetsEnabled) return;
                foreach (KeyValuePair<string, string> snippet in SqlCompletionAnalyzer.Snippets)
                {
                    bool exact = string.Equals(snippet.Key, context.ExactSnippetPrefix, StringComparison.OrdinalIgnoreCase);
                    Add(new CompletionItem
                    {
                        DisplayText = snippet.Key,
                        InsertText = snippet.Value,
                        Kind = CompletionItemKind.Snippet,
                        Description = snippet.Value.Replace("\r\n", " ").Trim(),
                        Score = exact ? ExactSnippetScore : SnippetScore
                    });
                }
            }

            /// <summary>
            /// The columns of every source visible at the caret. A column name that two sources
            /// share is inserted with its alias.
            /// </summary>
            public void ColumnsInScope()
            {
                // The first pass counts how many resolved sources have each column name. In the
                // second pass a name counted twice is inserted with its alias: with Orders o and
                // Customers c both holding Id, the items insert "o.Id" and "c.Id".
                List<KeyValuePair<string, DatabaseObjectMetadata>> sources = new List<KeyValuePair<string, DatabaseObjectMetadata>>();
                Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> alias in context.Aliases)
                {
                    DatabaseObjectMetadata source = Resolve(alias.Value);
                    // An alias whose object is found neither in the script nor in the snapshot
                    // adds no columns.
                    if (source == null) continue;
                    sources.Add(new KeyValuePair<string, DatabaseObjectMetadata>(alias.Key, source));
                    foreach (ColumnMetadata column in source.Columns)
                    {
                        int count;
                        counts.TryGetValue(column.Name ?? string.Empty, out count);
                        counts[column.Name ?? string.Empty] = count + 1;
                    }
                }
                foreach (KeyValuePair<string, DatabaseObjectMetadata> source in sources)
                {
                    ColumnsOf(source.Value, source.Key, true, counts);
                }
            }

            public void ColumnsOf(DatabaseObjectMetadata source, string owner, bool qualifyShared, Dictionary<string, int> counts = null)
            {
                if (source == null) return;
                HashSet<string> referenced = new HashSet<string>(context.ReferencedColumns ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                HashSet<string> grouped = new HashSet<string>(context.GroupByColumns ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                // Items are labelled by their alias. Without an owner, the object's qualified name
                // is used.
                string label = owner ?? source.QualifiedName;
                foreach (ColumnMetadata column in source.Columns.OrderBy(c => c.Ordinal))
                {
                    if (string.IsNullOrEmpty(column.Name)) continue;
                    int count;
                    // A shared name is qualified only for callers that ask for it, such as
                    // ColumnsInScope, and only when some other source also has it.
                    bool shared = qualifyShared && counts != null && counts.TryGetValue(column.Name, out count) && count > 1;
                    string type = column.TypeDisplay;
                    // The score is 300, plus 30 for a column named in GROUP BY and 20 for one the
                    // statement already references, so at most 350.
                    Add(new CompletionItem
                    {
                        DisplayText = column.Name,
                        InsertText = (shared ? QuoteName(owner) + "." : string.Empty) + QuoteName(column.Name),
                        Kind = CompletionItemKind.Column,
                        Description = (string.IsNullOrEmpty(type) ? string.Empty : type + " ") + (column.IsNullable ? "NULL" : "NOT NULL"),
                        ScopeKey = scope,
                        UsageContext = source.QualifiedName,
                        SourceLabel = "column",
                        SourceOwner = label,
                        // Grouped columns are what a grouped query may select; a column already used
                        // is likely to be used again.
                        Score = ColumnScore + (grouped.Contains(column.Name) ? 30 : 0) + (referenced.Contains(column.Name) ? 20 : 0)
                    });
                }
            }

            public void Aliases()
            {
                foreach (KeyValuePair<string, string> alias in context.Aliases)
                {
                    // The alias item takes the kind of its resolved object, or Table when the
                    // object is unknown.
                    DatabaseObjectMetadata source = Resolve(alias.Value);
                    Add(new CompletionItem
                    {
                        DisplayText = alias.Key,
                        InsertText = QuoteName(alias.Key),
                        Kind = source == null ? CompletionItemKind.Table : source.Kind,
                        SourceLabel = "table alias",
                        SourceOwner = alias.Value,
                        Score = AliasScore
                    });
                }
            }

            public void SelectAliases()
            {
                foreach (string alias in context.SelectAliases)
                {
                    Add(new CompletionItem
                    {
                        DisplayText = alias,
                        InsertText = QuoteName(alias),
                        Kind = CompletionItemKind.Column,
                        SourceLabel = "select alias",
                        Score = ColumnScore
                    });
                }
            }

            /// <summary>
            /// Variables of the statement and the batch, each name once; in a table source a table
            /// variable ranks first and the others last.
            /// </summary>
            public void Variables()
            {
                // In a FROM or JOIN position a table variable ranks with local objects (280), and
                // scalar variables fall to keyword level (40). Elsewhere all variables get 220.
                bool source = context.Kind == CompletionContextKind.DataSource || context.Kind == CompletionContextKind.Join;
                foreach (DeclaredVariableInfo variable in (context.DeclaredVariables ?? new List<DeclaredVariableInfo>())
                    .Concat(context.BatchVariables ?? new List<DeclaredVariableInfo>()))
                {
                    if (variable == null || string.IsNullOrEmpty(variable.Name)) continue;
                    // A name stored without '@' gets one added, so every item shows and inserts
                    // "@name".
                    string name = variable.Name[0] == '@' ? variable.Name : "@" + variable.Name;
                    bool table = string.Equals(variable.Type, "TABLE", StringComparison.OrdinalIgnoreCase);
                    Add(new CompletionItem
                    {
                        DisplayText = name,
                        InsertText = name,
                        Kind = CompletionItemKind.Parameter,
                        Description = variable.Type,
                        SourceLabel = "declared variable",
                        Score = !source ? VariableScore : table ? LocalObjectScore : KeywordScore
                    });
                }
            }

            /// <summary>
            /// Built-in functions known at the snapshot's compatibility level (only the @@ ones when
            /// an @name is typed), and the database's scalar functions.
            /// </summary>
            public void Functions(bool systemVariablesOnly)
            {
                // Level 0 means the compatibility level is unknown, and no function is filtered
                // out by level.
                int level = metadata.CompatibilityLevel;
                foreach (BuiltInFunction function in BuiltInFunctions.Values)
                {
                    if (level > 0 && function.MinimumLevel > level) continue;
                    if (systemVariablesOnly && !function.Name.StartsWith("@@", StringComparison.Ordinal)) continue;
                    string name = function.Name;
                    Add(new CompletionItem
                    {
                        DisplayText = name,
                        InsertText = name,
                        Kind = CompletionItemKind.Function,
                        Description = function.Signatures[0],
                        DetailTextProvider = () => FunctionDocumentation(name),
                        Score = FunctionScore
                    });
                }
                // Database functions without columns are scalar and are listed here. Those with
                // columns are table-valued and are listed by Sources.
                if (!systemVariablesOnly)
                    Objects(o => o.Kind == CompletionItemKind.Function && o.Columns.Count == 0, false, FunctionScore + 20);
            }

            public void Types()
            {
                foreach (string type in BuiltInTypes)
                    Add(new CompletionItem { DisplayText = type, InsertText = type, Kind = CompletionItemKind.Type, Score = TypeScore });
                // User-defined types from the snapshot score 20 above the built-in type names.
                Objects(o => o.Kind == CompletionItemKind.Type, false, TypeScore + 20);
            }

            /// <summary>
            /// Table sources: the script's own objects, table variables, then the snapshot's tables,
            /// views, synonyms and table-valued functions; schema limits them to one schema, named
            /// without it.
            /// </summary>
            public void Sources(string schema)
            {
                // The script's own objects are offered only when no schema limits the list.
                if (schema == null)
                {
                    foreach (DatabaseObjectMetadata local in context.LocalObjects)
                        AddObject(local, true, LocalObjectScore);
                }
                // Table-valued functions, recognized by having columns, count as sources alongside
                // tables, views and synonyms.
                Objects(o => (schema == null || string.Equals(o.Schema, schema, StringComparison.OrdinalIgnoreCase))
                    && (o.Kind == CompletionItemKind.Table || o.Kind == CompletionItemKind.View || o.Kind == CompletionItemKind.Synonym
                        || (o.Kind == CompletionItemKind.Function && o.Columns.Count > 0)),
                    schema != null, ObjectScore);
            }

            /// <summary>
            /// After "qualifier.": the columns of the target object; otherwise the objects of the
            /// schema the qualifier names (table sources, procedures after EXEC, functions and
            /// sequences elsewhere); failing that, the columns of an object so named.
            /// </summary>
            public void Members()
            {
                // A qualifier resolved to an alias or object lists that object's columns, labelled
                // by the qualifier.
                if (!string.IsNullOrEmpty(context.TargetObject))
                {
                    ColumnsOf(Resolve(context.TargetObject), context.Qualifier, false);
                    return;
                }
                // An omitted schema, as in "db..", means dbo. Otherwise the last part of the
                // qualifier is read as the schema: "db.Sales" gives Sales.
                string schema = context.HasOmittedSchemaQualifier ? "dbo" : LastPart(context.Qualifier);
                // When the snapshot has no object in that schema, the qualifier is read as an
                // object name, and its columns are listed if it resolves.
                if (!metadata.Objects.Any(o => string.Equals(o.Schema, schema, StringComparison.OrdinalIgnoreCase)))
                {
                    ColumnsOf(Resolve(context.Qualifier), context.Qualifier, false);
                    return;
                }
                // Objects in a schema are listed without the schema, because the schema is already
                // written before the dot.
                if (context.IsDataSourceMember)
                {
                    Sources(schema);
                }
                else if (context.StatementKind == "EXEC" || context.StatementKind == "EXECUTE")
                {
                    Objects(o => o.Kind == CompletionItemKind.Procedure && string.Equals(o.Schema, schema, StringComparison.OrdinalIgnoreCase), true, ObjectScore);
                }
                else
                {
                    Objects(o => (o.Kind == CompletionItemKind.Function || o.Kind == CompletionItemKind.Sequence)
                        && string.Equals(o.Schema, schema, StringComparison.OrdinalIgnoreCase), true, ObjectScore);
                }
            }

            /// <summary>
            /// What may follow in a WHERE, HAVING or ON condition, by the predicate state.
            /// </summary>
            public void Predicate()
            {
                // The predicate state from SqlPredicateStateClassifier decides the list. Anything
                // other than the three named states expects an operand.
                switch (context.PredicateState)
                {
                    case SqlPredicateState.OperatorExpected:
                        Keywords(ContextKeywordScore, "IS NULL", "IS NOT NULL", "IN", "NOT IN", "LIKE", "NOT LIKE", "BETWEEN");
                        break;
                    case SqlPredicateState.LogicalExpected:
                        Keywords(ContextKeywordScore, "AND", "OR");
                        // After a complete ON condition, the words that may follow a table source
                        // come next. After WHERE or HAVING, the clauses that follow a condition
                        // come next.
                        if (context.PredicateOwner == "ON") Keywords(KeywordScore, SourceFollowers);
                        else Keywords(KeywordScore, "GROUP BY", "ORDER BY", "HAVING", "UNION");
                        break;
                    case SqlPredicateState.BetweenLowerBound:
                        Keywords(ContextKeywordScore, "AND");
                        break;
                    default:
                        ColumnsInScope();
                        Aliases();
                        Variables();
                        Functions(false);
                        Keywords(KeywordScore, "NOT", "EXISTS", "NULL", "CASE");
                        break;
                }
            }

            public void Parameters(string routine)
            {
                // The routine is resolved so its qualified name can be matched against the
                // snapshot's parameters. An unresolved name is used as written.
                DatabaseObjectMetadata owner = Resolve(routine);
                string name = owner == null ? routine : owner.QualifiedName;
                string normalized = DatabaseIdentifier.NormalizeSqlServer(name);
                foreach (RoutineParameterMetadata parameter in metadata.Parameters
                    .Where(p => p != null && !string.IsNullOrEmpty(p.Name) && ObjectMatches(p.ObjectName, normalized))
                    .OrderBy(p => p.Ordinal))
                {
                    Add(new CompletionItem
                    {
                        DisplayText = parameter.Name,
                        InsertText = parameter.Name + " = ",
                        Kind = CompletionItemKind.Parameter,
                        Description = parameter.TypeDisplay + (parameter.IsOutput ? " OUTPUT" : string.Empty),
                        ScopeKey = scope,
                        UsageContext = name,
                        SourceLabel = "routine parameter",
                        SourceOwner = name,
                        Score = ParameterScore
                    });
                }
            }

            public void Objects(Func<DatabaseObjectMetadata, bool> filter, bool omitSchema, int score)
            {
                foreach (DatabaseObjectMetadata item in metadata.Objects)
                {
                    // Null entries in the snapshot are skipped before the filter is called.
                    if (item != null && filter(item)) AddObject(item, omitSchema, score);
                }
            }

            private void AddObject(DatabaseObjectMetadata item, bool omitSchema, int score)
            {
                // Objects in sys and INFORMATION_SCHEMA are flagged as system objects and lose
                // SystemPenalty points.
                bool system = string.Equals(item.Schema, "sys", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.Schema, "INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase);
                // FROM and JOIN give a new table source an alias; INTO, UPDATE and USING do not.
                string clause = context.EnclosingClause;
                // Automatic aliases apply only in a FROM, JOIN or APPLY source position.
                bool alias = (context.Kind == CompletionContextKind.DataSource || context.Kind == CompletionContextKind.Join)
                    && (clause == "FROM" || clause == "JOIN" || clause == "APPLY");
                CompletionItem candidate = new CompletionItem
                {
                    DisplayText = omitSchema || string.IsNullOrEmpty(item.Schema) ? item.Name : item.QualifiedName,
                    Kind = item.Kind,
                    ObjectSource = item,
                    OmitSchema = omitSchema,
                    AutoAlias = alias,
                    AliasContext = context,
                    ScopeKey = scope,
                    IsSystem = system,
                    Score = score - (system ? SystemPenalty : 0)
                };
                // When object details are turned off, the detail text is set to an empty string.
                if (settings != null && !settings.showObjectDetails) candidate.DetailText = string.Empty;
                Add(candidate);
            }

            private void Add(CompletionItem item)
            {
                // Items without display text are dropped.
                if (string.IsNullOrEmpty(item.DisplayText)) return;
                // A repeated key is ignored, so the first item added for a name, owner and object
                // wins. This is why the order of the CandidateList calls in BuildCandidates
                // matters.
                if (!seen.Add(item.Key + "|" + item.SourceOwner + "|" + (item.ObjectSource == null ? string.Empty : item.ObjectSource.QualifiedName))) return;
                items.Add(item);
            }
        }

        /// <summary>
        /// The candidates that match the typed prefix, best first, at most the configured number.
        /// </summary>
        public static List<CompletionItem> FilterCandidates(List<CompletionItem> candidates, string prefix, bool explicitRequest)
        {
            // No candidates give an empty list without reading the settings.
            if (candidates == null || candidates.Count == 0) return new List<CompletionItem>();
            // The result is capped at maximumItems from the current completion settings.
            return CompletionFilter.Filter(candidates, prefix, SettingsManager.GetSqlCompletionSettings().maximumItems, explicitRequest);
        }

        // ------------------------------------------------------------------ matching

        /// <summary>
        /// How well the item matches the typed prefix (cleaned, leading '@' ignored): 60 exact, 40
        /// prefix, 30 the start of a later name segment (Id in CustomerId), 25 the initials (oi for
        /// OrderItems), 10 substring, 5 the letters in order, 2 a typo (only with allowFuzzy), 0 an
        /// empty prefix, -1 no match. The whole text and the part after its last dot are tried.
        /// </summary>
        public static int MatchItem(CompletionItem item, string prefix, bool allowFuzzy)
        {
            if (item == null) return -1;
            // The prefix is cleaned of brackets and quotes, and leading '@' signs are dropped, so
            // "@Ord" is matched as "Ord".
            string typed = Clean(prefix).TrimStart('@');
            if (typed.Length == 0) return 0;
            string text = item.MatchText;
            string bare = item.BareMatchText;
            // The full match text and its bare form are both tried, so "dbo.Orders" matches
            // "Orders" exactly.
            if (string.Equals(text, typed, StringComparison.OrdinalIgnoreCase) || string.Equals(bare, typed, StringComparison.OrdinalIgnoreCase)) return 60;
            if (text.StartsWith(typed, StringComparison.OrdinalIgnoreCase) || bare.StartsWith(typed, StringComparison.OrdinalIgnoreCase)) return 40;
            List<string> segments = Segments(bare);
            // A later segment match: "Id" matches CustomerId through its second segment, Id.
            if (segments.Skip(1).Any(s => s.StartsWith(typed, StringComparison.OrdinalIgnoreCase))) return 30;
            // Initials need at least two typed letters: "oi" matches OrderItems through O and I.
            if (typed.Length >= 2 && string.Concat(segments.Select(s => s[0])).StartsWith(typed, StringComparison.OrdinalIgnoreCase)) return 25;
            if (text.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0) return 10;
            // Letters in order with gaps: "oitm" finds o, i, t and m in that order in
            // "OrderItems".
            if (InOrder(text, typed)) return 5;
            // A typo needs at least three typed letters, and only applies when the caller allows
            // fuzzy matching.
            if (allowFuzzy && typed.Length >= 3 && IsTypo(bare, typed)) return 2;
            return -1;
        }

        /// <summary>
        /// The typed prefix without quoting: brackets and double quotes are removed and the rest
        /// trimmed ("[Order It" gives "Order It"). A leading '@' stays. Null gives an empty string.
        /// </summary>
        public static string Clean(string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) return string.Empty;
            return new string(prefix.Where(c => c != '[' && c != ']' && c != '"').ToArray()).Trim();
        }

        /// <summary>
        /// Name segments split at separators, lower-to-upper changes, letter/digit changes and the
        /// end of an acronym: "XMLOrderItem_2" gives XML, Order, Item, 2.
        /// </summary>
        private static List<string> Segments(string name)
        {
            List<string> segments = new List<string>();
            int start = -1;
            for (int i = 0; i <= name.Length; i++)
            {
                // A segment is a run of letters and digits. Any other character, such as '_', ends
                // it.
                bool word = i < name.Length && char.IsLetterOrDigit(name[i]);
                // A boundary starts a new segment inside a word: lower to upper, letter to digit,
                // or the last capital of an acronym that is followed by a lower-case letter. In
                // "XMLOrder", at "O" the previous "L" is upper and the next "r" is lower, so XML
                // ends there.
                bool boundary = word && start >= 0 && i > 0 && (
                    (char.IsLower(name[i - 1]) && char.IsUpper(name[i]))
                    || char.IsDigit(name[i - 1]) != char.IsDigit(name[i])
                    || (char.IsUpper(name[i - 1]) && char.IsUpper(name[i]) && i + 1 < name.Length && char.IsLower(name[i + 1])));
                // A separator or a boundary closes the current segment. At a boundary the next
                // line opens a new segment at the same index.
                if (start >= 0 && (!word || boundary))
                {
                    segments.Add(name.Substring(start, i - start));
                    start = -1;
                }
                if (word && start < 0) start = i;
            }
            return segments;
        }

        private static bool InOrder(string text, string typed)
        {
            int position = 0;
            foreach (char c in typed)
            {
                // Each typed character must appear after the one found before it, ignoring case.
                position = text.IndexOf(c.ToString(), position, StringComparison.OrdinalIgnoreCase);
                if (position < 0) return false;
                position++;
            }
            return true;
        }

        /// <summary>
        /// One edit (two from six letters on) between the typed text and the start of the name,
        /// counting a swap of neighbours as one.
        /// </summary>
        private static bool IsTypo(string name, string typed)
        {
            string a = typed.ToLowerInvariant();
            // The typed text is compared with the start of the name of the same length, so a typo
            // in a long name's prefix still counts.
            string b = name.Substring(0, Math.Min(name.Length, typed.Length)).ToLowerInvariant();
            int[,] d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // Edit distance by insert, delete or substitute. For "ordr" against "orde",
                    // one substitution gives 1.
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                    // Swapping two neighbours costs one edit: "cusotmer" against "customer" gives
                    // 1, within the two edits allowed from six letters on.
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            }
            return d[a.Length, b.Length] <= (a.Length < 6 ? 1 : 2);
        }

        // ------------------------------------------------------------------ objects

        /// <summary>
        /// Detail pane text of an object: kind and name, its columns (20 at most) and its
        /// description.
        /// </summary>
        public static string ObjectDetail(DatabaseObjectMetadata item)
        {
            if (item == null) return null;
            // The first line holds the localized object kind and the qualified name.
            List<string> lines = new List<string> { LocalizationManager.T(item.Kind.ToString()) + "  " + item.QualifiedName };
            List<ColumnMetadata> columns = item.Columns.OrderBy(c => c.Ordinal).ToList();
            foreach (ColumnMetadata column in columns.Take(20))
            {
                lines.Add("  " + column.Name + "  " + column.TypeDisplay + (column.IsNullable ? " NULL" : " NOT NULL"));
            }
            // Columns beyond the first 20, by ordinal, are summarized as "+N more".
            if (columns.Count > 20) lines.Add("  " + LocalizationManager.Format("+{0} more", columns.Count - 20));
            if (!string.IsNullOrWhiteSpace(item.Description)) lines.Add(item.Description.Trim());
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The text inserted for an object: schema.name, or the name alone when omitSchema or when
        /// it has no schema, each part bracketed when it needs it. With an aliasContext a table, view
        /// or synonym gets an alias from its initials that the statement does not use yet.
        /// </summary>
        public static string ObjectInsertText(DatabaseObjectMetadata item, bool omitSchema, CompletionContext aliasContext)
        {
            if (item == null) return string.Empty;
            // Each part is bracketed only when QuoteName needs it.
            string name = omitSchema || string.IsNullOrEmpty(item.Schema)
                ? QuoteName(item.Name)
                : QuoteName(item.Schema) + "." + QuoteName(item.Name);
            // Only tables, views and synonyms get an alias, and only when a context is given.
            if (aliasContext == null || (item.Kind != CompletionItemKind.Table && item.Kind != CompletionItemKind.View && item.Kind != CompletionItemKind.Synonym))
                return name;
            // The alias is the lower-cased first letters of the name's segments that start with a
            // letter, after any leading '#' or '@' is trimmed: "OrderItems" gives "oi" and
            // "#TempData" gives "td".
            string initials = string.Concat(Segments((item.Name ?? string.Empty).TrimStart('#', '@'))
                .Where(s => char.IsLetter(s[0])).Select(s => char.ToLowerInvariant(s[0])));
            // A name whose segments all start with digits falls back to "t".
            if (initials.Length == 0) initials = "t";
            string alias = initials;
            // When the initials are a keyword or an alias already in use, a number is appended
            // from 2 upward: "oi" taken gives "oi2", then "oi3".
            for (int n = 2; SqlTokenizer.IsKeyword(alias) || (aliasContext.Aliases != null && aliasContext.Aliases.ContainsKey(alias)); n++)
                alias = initials + n;
            return name + " " + alias;
        }

        /// <summary>
        /// True when candidateName, normalized, is normalizedTarget, or a qualified name that
        /// normalizedTarget ends with (dbo.t matches db.dbo.t).
        /// </summary>
        public static bool ObjectMatches(string candidateName, string normalizedTarget)
        {
            if (string.IsNullOrEmpty(candidateName) || string.IsNullOrEmpty(normalizedTarget)) return false;
            string candidate = DatabaseIdentifier.NormalizeSqlServer(candidateName);
            if (string.Equals(candidate, normalizedTarget, StringComparison.Ordinal)) return true;
            // A qualified candidate also matches a longer target that ends with it: "dbo.t"
            // matches "db.dbo.t". A one-part candidate such as "t" matches only exactly.
            return candidate.IndexOf('.') > 0 && normalizedTarget.EndsWith("." + candidate, StringComparison.Ordinal);
        }

        /// <summary>
        /// The script's objects are looked at before the snapshot, so a #temp table or CTE hides a
        /// table of the same name.
        /// </summary>
        private static DatabaseObjectMetadata FindObject(string name, List<DatabaseObjectMetadata> locals, MetadataSnapshot metadata)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string normalized = DatabaseIdentifier.NormalizeSqlServer(name);
            if (locals != null)
            {
                foreach (DatabaseObjectMetadata local in locals)
                {
                    // A local object matches by its qualified name or by its bare name.
                    if (local != null && (ObjectMatches(local.QualifiedName, normalized) || ObjectMatches(local.Name, normalized))) return local;
                }
            }
            // Without a snapshot only the script's objects are searched. Otherwise the snapshot's
            // index is searched with the same two-way name test.
            return metadata == null ? null : metadata.GetIndex().Find(normalized,
                (o, t) => ObjectMatches(o.QualifiedName, t) || ObjectMatches(o.Name, t));
        }

        /// <summary>
        /// A name as T-SQL needs it written: bracketed unless it is a regular identifier and not a
        /// reserved word.
        /// </summary>
        private static string QuoteName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name ?? string.Empty;
            // A regular name starts with a letter, '_', '#' or '@' and holds only letters, digits,
            // '_', '#', '@' and '$'. "Order Items" becomes "[Order Items]".
            bool regular = (char.IsLetter(name[0]) || name[0] == '_' || name[0] == '#' || name[0] == '@')
                && name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '@' || c == '$');
            // A ']' inside the name is doubled: "a]b" becomes "[a]]b]".
            return regular && !SqlTokenizer.IsKeyword(name) ? name : "[" + name.Replace("]", "]]") + "]";
        }

        private static string LastPart(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // "db.dbo.Orders" gives "Orders", and a name without a dot is returned unchanged.
            int dot = name.LastIndexOf('.');
            return dot < 0 ? name : name.Substring(dot + 1);
        }

        private static List<SqlToken> Significant(string text)
        {
            // Comment tokens are dropped. Strings and all other tokens stay.
            return SqlTokenizer.Tokenize(text).Where(t => !t.IsComment).ToList();
        }

        private static int MatchingParenthesis(List<SqlToken> tokens, int open)
        {
            // Expects the "(" at index open. It returns the index of the ")" that brings the depth
            // back to zero, or -1 when the list is not closed: for "( a ( b ) )" from index 0 it
            // returns 5.
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                if (tokens[i].Text == "(") depth++;
                else if (tokens[i].Text == ")" && --depth == 0) return i;
            }
            return -1;
        }
    }
}
