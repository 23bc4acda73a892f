/*
 * Runs the SQL analysis rules as static methods over one shared RuleContext. Run maps a rule id
 * string to one method; an id with no case does nothing. Most rules walk the tokens from First to
 * Last, stepping with Next and Previous and testing with IsWord and IsSymbol, then report a text
 * span through context.Add under the RuleDefinition looked up in RuleCatalog. Other rules read the
 * scope model (Sources, CteNames, SelectAliases), the batch's statement list, the raw Text through
 * SqlSelectIntoScanner, or a ScriptDom parse of the statement text. The class has no static
 * fields, so no rule sees state left behind by another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using MSSQLTool.Model;

namespace MSSQLTool.Analysis
{
    //
    // Rule implementations. Each reads the token stream of a statement/scope and reports
    // findings. Kept as one class of static methods so the catalog can reference them
    // by a stable id - add a case to Run() to enable new logic.
    //
    internal static class AnalysisRules
    {
        /// <summary>
        /// Dispatches one rule per call by its catalog id. A C# string switch matches exactly and
        /// with case, so an id spelled differently from these labels runs nothing and reports
        /// nothing.
        /// </summary>
        public static void Run(string ruleId, RuleContext context)
        {
            switch (ruleId)
            {
                case "insert-values-count": CheckInsertValuesCount(context); break;
                case "delete-without-where": DeleteWithoutWhere(context); break;
                case "update-without-where": UpdateWithoutWhere(context); break;
                case "equals-null": EqualsNull(context); break;
                case "not-in-null": NotInNull(context); break;
                case "join-without-on": JoinWithoutOn(context); break;
                case "select-star": SelectStar(context); break;
                case "non-sargable-predicate": NonSargablePredicate(context); break;
                case "leading-wildcard-like": LeadingWildcardLike(context); break;
                case "implicit-conversion": ImplicitConversion(context); break;
                case "dynamic-sql-concatenation": DynamicSqlConcatenation(context); break;
                case "transaction-without-try-catch": TransactionWithoutTryCatch(context); break;
                case "unbalanced-transaction": UnbalancedTransaction(context); break;
                case "nolock-hint": NoLockHint(context); break;
                case "cursor-usage": CursorUsage(context); break;
                case "merge-without-terminator": MergeWithoutTerminator(context); break;
                case "meaningless-order-by": MeaninglessOrderBy(context); break;
                case "duplicate-alias": DuplicateAlias(context); break;
                case "implicit-cross-join": ImplicitCrossJoin(context); break;
                case "missing-schema-prefix": MissingSchemaPrefix(context); break;
                case "unused-variable": UnusedVariable(context); break;
                case "unused-cte": UnusedCte(context); break;
                case "temp-table-not-dropped": TempTableNotDropped(context); break;
                case "select-into": SelectInto(context); break;
                case "sp-prefix": SpPrefix(context); break;
                case "count-one": CountOne(context); break;
                case "missing-as-alias": MissingAsAlias(context); break;
                case "redundant-distinct-in-exists": RedundantDistinctInExists(context); break;
                case "group-by-missing-column": GroupByMissingColumn(context); break;
                case "having-without-group-by": HavingWithoutGroupBy(context); break;
                case "varchar-without-length": VarcharWithoutLength(context); break;
            }
        }

        /// <summary>
        /// Looks up the definition a finding is reported under. The id a rule passes here must stay
        /// the same text as its case label in Run.
        /// </summary>
        private static RuleDefinition Rule(string id) { return RuleCatalog.Find(id); }

        /// <summary>
        /// True only when First is a valid token index and that token is the given keyword. Callers
        /// that then read Tokens[First] directly depend on this bounds check.
        /// </summary>
        private static bool StartsWith(RuleContext context, string word)
        {
            return context.First >= 0 && context.First < context.Tokens.Count
                   && context.IsWord(context.First, word);
        }

        /// <summary>
        /// Returns the index of the first WHERE between First and Last inclusive, or -1 when the
        /// scope has none.
        /// </summary>
        private static int FindWhere(RuleContext context)
        {
            for (int i = context.First; i <= context.Last; i++)
            {
                if (context.IsWord(i, "WHERE")) return i;
            }
            return -1;
        }

        //
        // DELETE/UPDATE without WHERE: the statement opens with the keyword and never names
        // a WHERE inside the current scope.
        //
        private static void DeleteWithoutWhere(RuleContext context)
        {
            if (!StartsWith(context, "DELETE")) return;
            if (context.IndexOfWord("WHERE") >= 0) return;
            RuleDefinition rule = Rule("delete-without-where");
            SqlToken keyword = context.Tokens[context.First];
            // The finding covers only the opening DELETE keyword, not the whole statement.
            context.Add(rule, keyword.Start, keyword.Length);
        }

        /// <summary>
        /// Same shape as DeleteWithoutWhere for UPDATE: a negative IndexOfWord result for WHERE
        /// means none was found, and the span is the UPDATE keyword alone.
        /// </summary>
        private static void UpdateWithoutWhere(RuleContext context)
        {
            if (!StartsWith(context, "UPDATE")) return;
            if (context.IndexOfWord("WHERE") >= 0) return;
            RuleDefinition rule = Rule("update-without-where");
            SqlToken keyword = context.Tokens[context.First];
            context.Add(rule, keyword.Start, keyword.Length);
        }

        private static void EqualsNull(RuleContext context)
        {
            RuleDefinition rule = Rule("equals-null");
            for (int i = context.First; i <= context.Last; i++)
            {
                SqlToken token = context.Tokens[i];
                // Raw token text is compared, so only =, <> and != exactly are taken as the
                // operator; every other token is skipped.
                if (token.Text != "=" && token.Text != "<>" && token.Text != "!=") continue;
                int next = context.Next(i);
                if (next >= 0 && context.IsWord(next, "NULL"))
                {
                    // The span runs from the operator's Start to NULL's End, so any whitespace
                    // between them is included: for "<> NULL" starting at offset 10, the finding
                    // starts at 10 and ends where NULL ends.
                    context.Add(rule, token.Start, context.Tokens[next].End - token.Start);
                }
            }
        }

        //
        // NOT IN (...) is the classic footgun: if the list contains a NULL the predicate
        // is UNKNOWN for every row and the query returns nothing. Report the NOT IN.
        //
        private static void NotInNull(RuleContext context)
        {
            RuleDefinition rule = Rule("not-in-null");
            for (int i = context.First; i <= context.Last; i++)
            {
                if (!context.IsWord(i, "NOT")) continue;
                int inToken = context.Next(i);
                if (inToken < 0 || !context.IsWord(inToken, "IN")) continue;
                int paren = context.Next(inToken);
                // Any NOT IN followed by an opening parenthesis is reported, whether its list
                // holds literals or a subquery, and whether or not a NULL actually appears in it.
                if (paren < 0 || !context.IsSymbol(paren, "(")) continue;
                SqlToken token = context.Tokens[i];
                // The span runs from NOT through IN and leaves out the parenthesised list.
                context.Add(rule, token.Start, context.Tokens[inToken].End - token.Start);
            }
        }

        private static void JoinWithoutOn(RuleContext context)
        {
            RuleDefinition rule = Rule("join-without-on");
            for (int i = context.First; i <= context.Last; i++)
            {
                if (!context.IsWord(i, "JOIN")) continue;
                int previous = context.Previous(i);
                // A JOIN preceded by CROSS or APPLY is skipped because that form takes no ON
                // clause.
                if (previous >= 0 && (context.IsWord(previous, "CROSS") || context.IsWord(previous, "APPLY"))) continue;
                // OUTER JOIN is skipped only when CROSS comes before OUTER. LEFT, RIGHT or FULL
                // OUTER JOIN still need ON and go on to the search below.
                if (previous >= 0 && context.IsWord(previous, "OUTER") && context.IsWord(context.Previous(previous), "CROSS")) continue;
                bool hasOn = false;
                // Walks forward to the first ON, stopping at the next JOIN or a clause keyword
                // that ends this join. For "a JOIN b WHERE x = 1", WHERE comes before any ON,
                // hasOn stays false, and the JOIN is reported.
                for (int j = context.Next(i); j >= 0 && j <= context.Last; j = context.Next(j))
                {
                    if (context.IsWord(j, "ON")) { hasOn = true; break; }
                    if (context.IsWord(j, "JOIN") || context.IsWord(j, "WHERE") || context.IsWord(j, "GROUP") || context.IsWord(j, "ORDER") || context.IsWord(j, "HAVING") || context.IsWord(j, "UNION") || context.IsWord(j, "OPTION")) break;
                }
                if (!hasOn)
                {
                    SqlToken token = context.Tokens[i];
                    context.Add(rule, token.Start, token.Length);
                }
            }
        }

        private static void SelectStar(RuleContext context)
        {
            RuleDefinition rule = Rule("select-star");
            for (int i = context.First; i <= context.Last; i++)
            {
                // Reports a star right after SELECT, or a qualified t.* anywhere in the scope. A
                // star after any other token is skipped, such as the "(" in COUNT(*) or the word a
                // in "a * b".
                if (!context.IsSymbol(i, "*")) continue;
                int previous = context.Previous(i);
                if (previous < 0) continue;
                SqlToken star = context.Tokens[i];
                if (context.IsWord(previous, "SELECT"))
                {
                    context.Add(rule, star.Start, star.Length);
                }
                else if (context.IsSymbol(previous, "."))
                {
                    // t.* : report the qualifier and the star together
                    int qualifier = context.Previous(previous);
                    // && binds tighter than ||, so the scope is skipped when there is no
                    // qualifier, or when the qualifier is neither a Word nor a Keyword token.
                    if (qualifier < 0 || context.Tokens[qualifier].Kind != SqlTokenKind.Word && context.Tokens[qualifier].Kind != SqlTokenKind.Keyword) continue;
                    // The span starts at the qualifier and ends at the star: for "t.*" at offset
                    // 20, it starts at 20 and covers all three characters.
                    context.Add(rule, context.Tokens[qualifier].Start, star.End - context.Tokens[qualifier].Start);
                }
            }
        }

        //
        // Non-sargable predicates: a column (or any expression) wrapped in a function
        // and then compared/patterned. SQL Server evaluates the function for
        // every row, so an index on the column is unusable and the query scans.
        //
        private static void NonSargablePredicate(RuleContext context)
        {
            RuleDefinition rule = Rule("non-sargable-predicate");
            // inPredicate is an on/off switch over the flat token walk. WHERE, ON or HAVING turns
            // it on; GROUP, ORDER or UNION turns it off; parenthesis depth never resets it.
            bool inPredicate = false;
            for (int i = context.First; i <= context.Last; i++)
            {
                if (context.IsWord(i, "WHERE") || context.IsWord(i, "ON") || context.IsWord(i, "HAVING"))
                {
                    inPredicate = true;
                    // continue keeps the clause keyword itself from being tested as a function
                    // name.
                    continue;
                }
                if (context.IsWord(i, "GROUP") || context.IsWord(i, "ORDER") || context.IsWord(i, "UNION"))
                {
                    inPredicate = false;
                }
                if (!inPredicate) continue;
                SqlToken candidate = context.Tokens[i];
                if (candidate.Kind != SqlTokenKind.Word && candidate.Kind != SqlTokenKind.Keyword) continue;
                if (IsAggregate(context.Word(i))) continue; // aggregates are fine in HAVING
                int next = context.Next(i);
                // Only a word directly followed by "(" is treated as a call. FindClosing then
                // finds the matching ")", so the token tested next follows the whole argument
                // list, nested calls included.
                if (next < 0 || !context.IsSymbol(next, "(")) continue;
                int closing = FindClosing(context, next);
                if (closing < 0) continue;
                int afterClose = context.Next(closing);
                if (afterClose < 0) continue;
                // The comparison must come right after the closing parenthesis. "WHERE YEAR(d) =
                // 5" reports YEAR. "WHERE d = YEAR(x)" does not, because no comparison follows
                // that call.
                bool flagged =
                    context.IsSymbol(afterClose, "=") || context.IsSymbol(afterClose, ">") || context.IsSymbol(afterClose, "<") ||
                    context.IsSymbol(afterClose, ">=") || context.IsSymbol(afterClose, "<=") ||
                    context.IsWord(afterClose, "LIKE") || context.IsWord(afterClose, "IN") || context.IsWord(afterClose, "BETWEEN");
                if (flagged)
                {
                    // The span is the function name alone, not its arguments.
                    context.Add(rule, candidate.Start, candidate.Length);
                }
            }
        }

        private static void LeadingWildcardLike(RuleContext context)
        {
            RuleDefinition rule = Rule("leading-wildcard-like");
            for (int i = context.First; i <= context.Last; i++)
            {
                if (!context.IsWord(i, "LIKE")) continue;
                int pattern = context.Next(i);
                // The pattern must be the very next token and a String token, so a variable or
                // concatenated pattern is never inspected.
                if (pattern < 0 || context.Tokens[pattern].Kind != SqlTokenKind.String) continue;
                string literal = context.Tokens[pattern].Text;
                // The literal text includes its quotes, so index 1 is the first pattern character
                // and a length of three or more means at least one such character. For '%abc',
                // index 1 is % and the literal is reported.
                if (literal.Length < 3) continue;
                char first = literal.Length > 1 ? literal[1] : '\0'; // inside the quotes
                // _ counts as well as %, since either wildcard in first position leaves no fixed
                // prefix.
                if (first == '%' || first == '_')
                {
                    SqlToken token = context.Tokens[pattern];
                    context.Add(rule, token.Start, token.Length);
                }
            }
        }

        //
        // Column compared against a string literal that does not look like a string
        // (x = '123' where x is numeric). We only flag when the left operand is a plain
        // word and the right operand is a string literal.
        //
        private static void ImplicitConversion(RuleContext context)
        {
            RuleDefinition rule = Rule("implicit-conversion");
            for (int i = context.First; i <= context.Last; i++)
            {
                if (!context.IsSymbol(i, "=") && !context.IsSymbol(i, ">") && !context.IsSymbol(i, "<") && !context.IsSymbol(i, ">=") && !context.IsSymbol(i, "<=")) continue;
                int before = context.Previous(i);
                int after = context.Next(i);
                if (before < 0 || after < 0) continue;
                // Only a Word token counts as the left column, so a keyword, a number or a closing
                // parenthesis before the operator makes the check skip it.
                bool leftIsColumn = context.Tokens[before].Kind == SqlTokenKind.Word;
                bool rightIsLiteral = context.Tokens[after].Kind == SqlTokenKind.String;
                if (leftIsColumn && rightIsLiteral)
                {
                    // Flag literals made only of digits, dots and dashes (numbers, dates).
                    string literalText = context.Tokens[after].Text.Trim('\'', 'N', 'n');
                    if (literalText.Length == 0) continue;
                    // A literal passes when each character is a digit, a dot or a dash. '12.5' and
                    // '-3' are reported; 'abc' contains letters and is not.
                    bool looksNonString = literalText.All(char.IsDigit) || literalText.All(c => char.IsDigit(c) || c == '.' || c == '-');
                    if (looksNonString)
                    {
                        // The span is the string literal, not the column or the operator.
                        context.Add(rule, context.Tokens[after].Start, context.Tokens[after].Length);
                    }
                }
            }
        }

        //
        // EXEC('...' + variable) and EXEC string concatenation: the classic SQL-injection
        // shape. Flag EXEC/EXECUTE followed by a concatenation expression (a word
        // followed by + ).
        //
        private static void DynamicSqlConcatenation(RuleContext context)
        {
            RuleDefinition rule = Rule("dynamic-sql-concatenation");
            for (int i = context.First; i <= context.Last; i++)
            {
                if (!context.IsWord(i, "EXEC") && !context.IsWord(i, "EXECUTE")) continue;
                int next = context.Next(i);
                if (next < 0) continue;
                // Two shapes are matched. One is EXEC( followed by one token and then +, as in
                // EXEC('SELECT ' + @t). The other is EXEC followed by a Word and then +, as in
                // EXEC @sql + @x.
                if (context.IsSymbol(next, "("))
                {
                    int inner = context.Next(next);
                    if (inner < 0) continue;
                    int innerNext = context.Next(inner);
                    // Only the second token inside the parenthesis is tested, so a + that appears
                    // later in the argument list is not seen.
                    if (innerNext >= 0 && context.IsSymbol(innerNext, "+"))
                    {
                        SqlToken token = context.Tokens[i];
                        context.Add(rule, token.Start, token.Length);
                    }
                }
                else if (context.Tokens[next].Kind == SqlTokenKind.Word)
                {
                    int afterString = context.Next(next);
                    if (afterString >= 0 && context.IsSymbol(afterString, "+"))
                    {
                        SqlToken token = context.Tokens[i];
                        context.Add(rule, token.Start, token.Length);
                    }
                }
            }
        }

        //
        // BEGIN TRAN with no TRY token anywhere in the scope. Report on the BEGIN TRAN.
        //
        private static void TransactionWithoutTryCatch(RuleContext context)
        {
            // A scope with no BEGIN TRAN or BEGIN TRANSACTION returns before the TRY search.
            int begin = FindBeginTransaction(context);
            if (begin < 0) return;
            // Any TRY word from First to Last suppresses the finding: one opening BEGIN TRY or
            // closing END TRY, placed before or after the BEGIN TRAN.
            for (int i = context.First; i <= context.Last; i++)
            {
                if (context.IsWord(i, "TRY")) return;
            }
            RuleDefinition rule = Rule("transaction-without-try-catch");
            // The span is the BEGIN token found by FindBeginTransaction.
            SqlToken token = context.Tokens[begin];
            context.Add(rule, token.Start, token.Length);
        }

        //
        // BEGIN TRAN count vs COMMIT/ROLLBACK count: if there are BEGIN TRANs without
        // a matching COMMIT or ROLLBACK in the same batch, the transaction
        // count will be wrong at the end (nested transaction leak).
        //
        private static void UnbalancedTransaction(RuleContext context)
        {
            // The finding is placed on this scope's first BEGIN TRAN, but the counting below may
            // cover a wider token range.
            int begin = FindBeginTransaction(context);
            if (begin < 0) return;
            int beginCount = 0;
            int endCount = 0;
            // Walk the whole batch (up to GO) to count
            int scanFirst = context.First;
            int scanLast = context.Last;
            // With both a model and a statement, the scan widens to every statement of the same
            // batch, from the smallest FirstToken to the largest LastToken, clamped to the token
            // list. A COMMIT in a later statement of that batch can then balance a BEGIN TRAN
            // here.
            if (context.Model != null && context.Statement != null)
            {
                List<SqlStatementRange> batchStatements = context.Model.Statements.Statements
                    .Where(s => s.BatchIndex == context.Statement.BatchIndex).ToList();
                if (batchStatements.Count > 0)
                {
                    scanFirst = Math.Max(0, batchStatements.Min(s => s.FirstToken));
                    scanLast = Math.Min(context.Tokens.Count - 1, batchStatements.Max(s => s.LastToken));
                }
            }
            for (int i = scanFirst; i <= scanLast; i++)
            {
                // Unlike FindBeginTransaction, this checks the token at i + 1 directly rather than
                // through Next. The bound check keeps that read inside the list.
                if (context.IsWord(i, "BEGIN") && i + 1 < context.Tokens.Count && context.IsWord(i + 1, "TRAN"))
                    beginCount++;
                else if (context.IsWord(i, "BEGIN") && i + 1 < context.Tokens.Count && context.IsWord(i + 1, "TRANSACTION"))
                    beginCount++;
                else if (context.IsWord(i, "COMMIT"))
                    endCount++;
                else if (context.IsWord(i, "ROLLBACK"))
                    endCount++;
            }
            // A mismatch in either direction is reported: one BEGIN with no end, or one BEGIN with
            // two ends.
            if (beginCount == 0 || beginCount == endCount) return;
            RuleDefinition rule = Rule("unbalanced-transaction");
            SqlToken token = context.Tokens[begin];
            context.Add(rule, token.Start, token.Length);
        }

        /// <summary>
        /// Returns the first BEGIN whose next token is TRAN or TRANSACTION, or -1. BEGIN TRY and a
        /// plain BEGIN block do not match.
        /// </summary>
        private static int FindBeginTransaction(RuleContext context)
        {
            for (int i = context.First; i <= context.Last; i++)
            {
                if (context.IsWord(i, "BEGIN") && context.Next(i) >= 0 &&
                    (context.IsWord(context.Next(i), "TRAN") || context.IsWord(context.Next(i), "TRANSACTION"))) return i;
            }
            return -1;
        }

        //
        // WITH (NOLOCK) / NOLOCK: dirty-read hint. Report the NOLOCK token.
        //
        private static void NoLockHint(RuleContext context)
        {
            RuleDefinition rule = Rule("nolock-hint");
            for (int i = context.First; i <= context.Last; i++)
            {
                // Every NOLOCK word is reported on its own, so two hinted tables in one statement
                // give two findings.
                if (!context.IsWord(i, "NOLOCK")) continue;
                SqlToken token = context.Tokens[i];
                context.Add(rule, token.Start, token.Length);
            }
        }

        private static void CursorUsage(RuleContext context)
        {
            // Only the first CURSOR word is reported, so a scope that mentions several cursors
            // yields one finding.
            int cursor = context.IndexOfWord("CURSOR");
            if (cursor < 0) return;
            RuleDefinition rule = Rule("cursor-usage");
            SqlToken token = context.Tokens[cursor];
            context.Add(rule, token.Start, token.Length);
        }

        private static void MergeWithoutTerminator(RuleContext context)
        {
            if (!StartsWith(context, "MERGE")) return;
            // A Statement is needed because Terminated is read from it. A MERGE scope without one
            // is not reported.
            if (context.Statement == null || context.Statement.Terminated) return;
            RuleDefinition rule = Rule("merge-without-terminator");
            SqlToken token = context.Tokens[context.First];
            context.Add(rule, token.Start, token.Length);
        }

        //
        // ORDER BY inside a subquery or CTE without TOP/OFFSET is ignored by SQL Server.
        //
        private static void MeaninglessOrderBy(RuleContext context)
        {
            RuleDefinition rule = Rule("meaningless-order-by");
            for (int i = context.First; i <= context.Last; i++)
            {
                if (context.IsWord(i, "ORDER"))
                {
                    int next = context.Next(i);
                    if (next < 0 || !context.IsWord(next, "BY")) continue;
                    // A depth of zero is taken as the top level, where ORDER BY orders the final
                    // result, so only nested ones go on.
                    if (context.DepthAt(i) == 0) continue;
                    // An index from FindEnclosingTop means a TOP or OFFSET before it, or an OVER
                    // or WITHIN GROUP parenthesis, gives the ORDER BY a purpose.
                    if (FindEnclosingTop(context, i) >= 0) continue;
                    // OFFSET follows the ORDER BY it pages, so it is looked for ahead, at the
                    // same depth, up to the parenthesis that closes the subquery.
                    int depth = 0;
                    int ahead = context.Next(next);
                    // The loop stops on an OFFSET at depth 0, at the end of the tokens, or when
                    // depth drops below zero. "(SELECT a FROM t ORDER BY a OFFSET 0 ROWS)" stops
                    // on OFFSET at depth 0 and is skipped. "(SELECT a FROM t ORDER BY a)" reaches
                    // the final ")" and ends at depth -1.
                    for (; ahead >= 0 && depth >= 0 && !(depth == 0 && context.IsWord(ahead, "OFFSET")); ahead = context.Next(ahead))
                    {
                        if (context.IsSymbol(ahead, "(")) depth++;
                        else if (context.IsSymbol(ahead, ")")) depth--;
                    }
                    // ahead >= 0 with depth 0 can only mean the loop stopped on OFFSET.
                    if (ahead >= 0 && depth == 0) continue;
                    SqlToken token = context.Tokens[i];
                    // The span covers ORDER through BY.
                    context.Add(rule, token.Start, context.Tokens[next].End - token.Start);
                }
            }
        }

        private static int FindEnclosingTop(RuleContext context, int index)
        {
            int depth = 0;
            for (int j = index - 1; j >= context.First; j--)
            {
                // Walking backward, ")" opens a group to skip and "(" closes it; depth counts the
                // skipped groups that are still open.
                if (context.IsSymbol(j, ")")) { depth++; continue; }
                if (context.IsSymbol(j, "("))
                {
                    // Reaching the opening parenthesis that holds the ORDER BY ends the search:
                    // an OVER or WITHIN GROUP clause orders by it, a subquery without TOP does
                    // not, so only then is the ORDER BY reported.
                    if (depth == 0) return context.IsWord(context.Previous(j), "OVER") || context.IsWord(context.Previous(j), "GROUP") ? j : -1;
                    depth--;
                    continue;
                }
                // Tokens inside a skipped group are ignored, so a TOP inside an earlier subquery
                // at the same level does not count.
                if (depth > 0) continue;
                // A TOP or OFFSET at the same level returns its index. Reaching that level's
                // SELECT or a ";" first means none applies.
                if (context.IsWord(j, "TOP") || context.IsWord(j, "OFFSET")) return j;
                if (context.IsWord(j, "SELECT") || context.IsSymbol(j, ";")) return -1;
            }
            // Running back past First without meeting any of these also yields -1.
            return -1;
        }

        //
        // INSERT ... VALUES with a column list whose count differs from the value count
        // of a row. Parses the statement text with ScriptDom.
        //
        private static void CheckInsertValuesCount(RuleContext context)
        {
            // Start and Length of the Statement cut the statement's own text out of context.Text
            // for parsing, so a scope without a Statement is skipped.
            if (context.Statement == null) return;
            if (!context.IsWord(context.First, "INSERT")) return;
            // In ScriptDom, the true argument turns quoted identifiers on for the parse.
            TSql170Parser parser = new TSql170Parser(true);
            using (StringReader reader = new StringReader(context.Text.Substring(context.Statement.Start, context.Statement.Length)))
            {
                TSqlScript script = parser.Parse(reader, out IList<ParseError> errors) as TSqlScript;
                // Any parse error, even one unrelated to the INSERT, drops the whole check instead
                // of reporting from a partial tree.
                if (errors.Count != 0 || script == null) return;
                foreach (TSqlBatch batch in script.Batches)
                {
                    foreach (TSqlStatement statement in batch.Statements)
                    {
                        if (!(statement is InsertStatement insert)) continue;
                        InsertSpecification specification = insert.InsertSpecification;
                        if (specification.Columns.Count == 0) continue; // no explicit column list
                        if (!(specification.InsertSource is ValuesInsertSource source)) continue;
                        // Each VALUES row is compared on its own. "INSERT INTO t (a, b) VALUES (1,
                        // 2), (3)" reports only the second row, with 1 and 2 passed as its value
                        // count and the column count.
                        foreach (RowValue row in source.RowValues)
                        {
                            if (row.ColumnValues.Count != specification.Columns.Count)
                            {
                                // The row's offset is relative to the statement text.
                                RuleDefinition rule = RuleCatalog.Find("insert-values-count");
                                // A row at offset 27 of a statement that starts at 300 is reported
                                // at 327. The two counts are passed along with the span.
                                context.Add(rule,
                                    context.Statement.Start + row.StartOffset,
                                    row.FragmentLength,
                                    row.ColumnValues.Count, specification.Columns.Count);
                            }
                        }
                    }
                }
            }
        }

        private static void DuplicateAlias(RuleContext context)
        {
            RuleDefinition rule = Rule("duplicate-alias");
            // Keys compare case-insensitively, so x and X in the same block and depth collide.
            Dictionary<string, SqlSource> seen = new Dictionary<string, SqlSource>(StringComparer.OrdinalIgnoreCase);
            foreach (SqlSource source in context.Scope.Sources)
            {
                if (string.IsNullOrEmpty(source.Alias)) continue;
                // Same alias reused for a *different* object is the error.
                string key = source.Block + "|" + source.Depth + "|" + source.Alias;
                // The first source with a key is kept as the reference. Later sources with that
                // key are compared against it, not against each other.
                if (!seen.TryGetValue(key, out SqlSource existing))
                {
                    seen[key] = source;
                    continue;
                }
                // A repeat that names the same object, compared without case, is not reported.
                if (!string.Equals(existing.ObjectName, source.ObjectName, StringComparison.OrdinalIgnoreCase))
                {
                    // When no alias position was recorded (zero or less), the span falls back to
                    // the source's Start and the alias text length.
                    int aliasStart = source.AliasStart > 0 ? source.AliasStart : source.Start;
                    int aliasLen = source.AliasLength > 0 ? source.AliasLength : source.Alias.Length;
                    context.Add(rule, aliasStart, aliasLen);
                }
            }
        }

        private static void ImplicitCrossJoin(RuleContext context)
        {
            // Only the first FROM in the scope is examined.
            int fromIndex = context.IndexOfWord("FROM");
            if (fromIndex < 0) return;
            // A comma counts only at FROM's own depth, so a comma inside a function call or a
            // subquery in the FROM list does not mark multiple sources.
            int fromDepth = context.DepthAt(fromIndex);
            bool multipleSources = false;
            for (int i = context.Next(fromIndex); i >= 0 && i <= context.Last; i = context.Next(i))
            {
                if (context.IsSymbol(i, ",") && context.DepthAt(i) == fromDepth)
                {
                    multipleSources = true;
                    break;
                }
                // Stops at the first clause keyword that ends the FROM list without a comma.
                if (context.IsWord(i, "WHERE") || context.IsWord(i, "GROUP") || context.IsWord(i, "ORDER") || context.IsWord(i, "UNION") || context.IsWord(i, ";")) break;
            }
            if (!multipleSources) return;
            // Any JOIN from FROM to Last, at any depth, suppresses the finding, so "FROM a, b JOIN
            // c ON ..." is not reported.
            for (int i = fromIndex; i <= context.Last; i++)
            {
                if (context.IsWord(i, "JOIN")) return; // there is at least one explicit JOIN
            }
            RuleDefinition rule = Rule("implicit-cross-join");
            SqlToken token = context.Tokens[fromIndex];
            // The span is the FROM keyword.
            context.Add(rule, token.Start, token.Length);
        }

        private static void MissingSchemaPrefix(RuleContext context)
        {
            RuleDefinition rule = Rule("missing-schema-prefix");
            foreach (SqlSource source in context.Scope.Sources)
            {
                if (string.IsNullOrEmpty(source.ObjectName)) continue;
                // A dot anywhere in the name counts as a qualified name: dbo.Orders passes and
                // Orders is reported.
                if (source.ObjectName.IndexOf('.') >= 0) continue;
                if (source.ObjectName.StartsWith("#", StringComparison.Ordinal)) continue; // temp tables
                if (source.ObjectName.StartsWith("@", StringComparison.Ordinal)) continue; // table variables
                // a CTE referenced from FROM is a single-part reference and legitimately has no schema
                if (context.Scope.CteNames.Any(c => string.Equals(c, source.ObjectName, StringComparison.OrdinalIgnoreCase))) continue;
                // The span is the object name's length from the source's Start: Orders starting at
                // 120 gives a span from 120 of 6 characters.
                context.Add(rule, source.Start, source.ObjectName.Length);
            }
        }

        //
        // Variables declared with DECLARE and never referenced again.
        //
        private static void UnusedVariable(RuleContext context)
        {
            // Runs only in scopes that open with DECLARE.
            if (!StartsWith(context, "DECLARE")) return;
            for (int i = context.First; i <= context.Last; i++)
            {
                SqlToken token = context.Tokens[i];
                // Every @ word in the DECLARE scope is a candidate, including one that appears
                // only in an initializer expression.
                if (token.Kind != SqlTokenKind.Word || !token.Text.StartsWith("@", StringComparison.Ordinal)) continue;
                // The count is taken over all of context.Tokens, not only First to Last, with
                // comment tokens left out and case ignored. A count of 1 means this occurrence is
                // the only one anywhere in the tokenized text.
                int count = context.Tokens.Count(t => !t.IsComment && string.Equals(t.Text, token.Text, StringComparison.OrdinalIgnoreCase));
                if (count == 1)
                {
                    RuleDefinition rule = Rule("unused-variable");
                    context.Add(rule, token.Start, token.Length);
                }
            }
        }

        private static void UnusedCte(RuleContext context)
        {
            RuleDefinition rule = Rule("unused-cte");
            foreach (string name in context.Scope.CteNames)
            {
                // References are Word tokens whose unquoted text equals the CTE name, counted
                // across all tokens with case ignored. The name at the definition is one of them,
                // so 1 or fewer means no other use.
                int references = context.Tokens.Count(t => !t.IsComment && t.Kind == SqlTokenKind.Word && string.Equals(SqlTokenizer.Unquote(t), name, StringComparison.OrdinalIgnoreCase));
                if (references <= 1)
                {
                    // The finding is placed on the first matching Word token in the whole token
                    // list.
                    SqlToken token = context.Tokens.FirstOrDefault(t => t.Kind == SqlTokenKind.Word && string.Equals(SqlTokenizer.Unquote(t), name, StringComparison.OrdinalIgnoreCase));
                    if (token != null) context.Add(rule, token.Start, token.Length);
                }
            }
        }

        private static void TempTableNotDropped(RuleContext context)
        {
            List<SqlToken> tempTables = new List<SqlToken>();
            // Gathers CREATE TABLE targets whose unquoted name starts with #, which also covers ##
            // names.
            for (int i = context.First; i <= context.Last; i++)
            {
                if (!context.IsWord(i, "CREATE")) continue;
                int next = context.Next(i);
                if (next < 0 || !context.IsWord(next, "TABLE")) continue;
                int name = context.Next(next);
                if (name >= 0 && SqlTokenizer.Unquote(context.Tokens[name]).StartsWith("#", StringComparison.Ordinal))
                {
                    tempTables.Add(context.Tokens[name]);
                }
            }
            // SELECT ... INTO #tmp
            if (context.Model != null)
            {
                foreach (SelectIntoReference reference in SqlSelectIntoScanner.Find(context.Text))
                {
                    // Only SELECT INTO targets whose offset falls inside this statement's text
                    // range are added; with no statement, the whole text is in range.
                    if (context.Statement != null && (reference.Index < context.Statement.Start || reference.Index > context.Statement.End)) continue;
                    // Index is the SELECT's offset; the target is the first token after it with
                    // the reference's name.
                    SqlToken target = context.Tokens.FirstOrDefault(t => t.Start > reference.Index && SqlTokenizer.Unquote(t) == reference.Name);
                    if (target != null) tempTables.Add(target);
                }
            }
            RuleDefinition rule = Rule("temp-table-not-dropped");
            foreach (SqlToken tempToken in tempTables)
            {
                string name = SqlTokenizer.Unquote(tempToken);
                bool dropped = false;
                // A temp table counts as dropped when any DROP TABLE from First to Last names it,
                // compared without case.
                for (int i = context.First; i <= context.Last; i++)
                {
                    if (!context.IsWord(i, "DROP")) continue;
                    int next = context.Next(i);
                    if (next < 0 || !context.IsWord(next, "TABLE")) continue;
                    int dropTarget = context.Next(next);
                    // For DROP TABLE IF EXISTS #t, two steps past IF pass over EXISTS and land on
                    // the name.
                    if (dropTarget >= 0 && context.IsWord(dropTarget, "IF")) dropTarget = context.Next(context.Next(dropTarget));
                    if (dropTarget >= 0 && string.Equals(SqlTokenizer.Unquote(context.Tokens[dropTarget]), name, StringComparison.OrdinalIgnoreCase))
                    {
                        dropped = true;
                        break;
                    }
                }
                if (!dropped)
                {
                    // The finding is placed on the name token taken from CREATE TABLE or from the
                    // SELECT INTO target.
                    context.Add(rule, tempToken.Start, tempToken.Length);
                }
            }
        }

        private static void SelectInto(RuleContext context)
        {
            RuleDefinition rule = Rule("select-into");
            foreach (SelectIntoReference reference in SqlSelectIntoScanner.Find(context.Text))
            {
                // Uses the same statement-range filter as TempTableNotDropped, so only SELECT INTO
                // offsets inside this statement are reported.
                if (context.Statement != null && (reference.Index < context.Statement.Start || reference.Index > context.Statement.End)) continue;
                // The text is searched without case for the first INTO at or after the SELECT's
                // offset, and a span four characters long is reported there.
                int into = context.Text.IndexOf("INTO", reference.Index, StringComparison.OrdinalIgnoreCase);
                if (into >= 0) context.Add(rule, into, 4);
            }
        }

        //
        // EXEC/EXECUTE sp_name: report calling a stored procedure with the sp_ prefix,
        // which SQL Server treats differently (sp_ procedures are checked for system
        // procedures first, slowing the lookup).
        //
        private static void SpPrefix(RuleContext context)
        {
            RuleDefinition rule = Rule("sp-prefix");
            for (int i = context.First; i <= context.Last; i++)
            {
                if (!context.IsWord(i, "EXEC") && !context.IsWord(i, "EXECUTE")) continue;
                int next = context.Next(i);
                if (next < 0) continue;
                // Only the token right after EXEC is checked, with case ignored. "EXEC dbo.sp_x"
                // names dbo here, and "EXEC @rc = sp_x" names @rc, so neither is reported.
                string name = SqlTokenizer.Unquote(context.Tokens[next]);
                if (name.StartsWith("sp_", StringComparison.OrdinalIgnoreCase))
                {
                    context.Add(rule, context.Tokens[next].Start, context.Tokens[next].Length);
                }
            }
        }

        //
        // COUNT(1): technically valid T-SQL but a code smell (authors meant COUNT(*) or
        // COUNT(key)). Flag the COUNT keyword when its argument list is the lone integer
        // literal 1 and nothing else.
        //
        private static void CountOne(RuleContext context)
        {
            RuleDefinition rule = Rule("count-one");
            for (int i = context.First; i <= context.Last; i++)
            {
                if (!context.IsWord(i, "COUNT")) continue;
                int paren = context.Next(i);
                if (paren < 0 || !context.IsSymbol(paren, "(")) continue;
                int arg = context.Next(paren);
                if (arg < 0 || context.Tokens[arg].Kind != SqlTokenKind.Number) continue;
                // The text must be exactly 1, so COUNT(01) and COUNT(1.0) are not reported.
                if (context.Tokens[arg].Text != "1") continue;
                int close = context.Next(arg);
                if (close < 0 || !context.IsSymbol(close, ")")) continue;
                // The span covers COUNT through the closing parenthesis.
                context.Add(rule, context.Tokens[i].Start, context.Tokens[close].End - context.Tokens[i].Start);
            }
        }

        //
        // Two adjacent words in a SELECT list (a column followed by its alias) mean the
        // alias was written without AS. Report the first word.
        //
        private static void MissingAsAlias(RuleContext context)
        {
            RuleDefinition rule = Rule("missing-as-alias");
            // Uses the first SELECT in the scope and the first FROM after it at the same depth.
            // The tokens in between are treated as the select list.
            int selectIndex = context.IndexOfWord("SELECT");
            if (selectIndex < 0) return;
            int fromIndex = -1;
            int selectDepth = context.DepthAt(selectIndex);
            for (int i = context.Next(selectIndex); i >= 0 && i <= context.Last; i = context.Next(i))
            {
                if (context.IsWord(i, "FROM") && context.DepthAt(i) == selectDepth) { fromIndex = i; break; }
            }
            if (fromIndex < 0) return;
            // Each Word token directly followed by another Word before FROM is reported. "SELECT a
            // b, c FROM t" reports a; a comma after a word breaks the pair, so "a, c" is not
            // reported.
            for (int i = context.Next(selectIndex); i >= 0 && i < fromIndex; i = context.Next(i))
            {
                if (context.IsWord(i, "AS")) continue;
                if (context.Tokens[i].Kind != SqlTokenKind.Word) continue;
                int after = context.Next(i);
                if (after >= 0 && after < fromIndex && context.Tokens[after].Kind == SqlTokenKind.Word)
                {
                    // another word follows: "col alias" without AS
                    context.Add(rule, context.Tokens[i].Start, context.Tokens[i].Length);
                }
            }
        }

        //
        // EXISTS (SELECT DISTINCT ...): DISTINCT inside EXISTS is redundant because
        // EXISTS only checks for row existence. The optimizer ignores it anyway.
        //
        private static void RedundantDistinctInExists(RuleContext context)
        {
            RuleDefinition rule = Rule("redundant-distinct-in-exists");
            for (int i = context.First; i <= context.Last; i++)
            {
                // Matches only the exact chain EXISTS ( SELECT DISTINCT, checked backward from
                // DISTINCT.
                if (!context.IsWord(i, "DISTINCT")) continue;
                int previous = context.Previous(i);
                if (previous < 0 || !context.IsWord(previous, "SELECT")) continue;
                int openParen = context.Previous(previous);
                if (openParen < 0 || !context.IsSymbol(openParen, "(")) continue;
                int exists = context.Previous(openParen);
                if (exists < 0 || !context.IsWord(exists, "EXISTS")) continue;
                // The span is the DISTINCT keyword alone.
                context.Add(rule, context.Tokens[i].Start, context.Tokens[i].Length);
            }
        }

        //
        // GROUP BY references columns that are not in the group or an aggregate. SQL
        // Server throws "Column ... is invalid in the select list because it is not
        // contained in either an aggregate function or the GROUP BY clause" at runtime.
        // Heuristic: collect GROUP BY columns and SELECT expressions, report any
        // SELECT word token at the SELECT's own depth not present in the GROUP BY set.
        //
        private static void GroupByMissingColumn(RuleContext context)
        {
            int groupByIndex = -1;
            int groupByEndIndex = -1;
            // Only the first GROUP BY in the scope is used.
            for (int i = context.First; i <= context.Last; i++)
            {
                if (context.IsWord(i, "GROUP"))
                {
                    int next = context.Next(i);
                    if (next >= 0 && context.IsWord(next, "BY"))
                    {
                        groupByIndex = i;
                        groupByEndIndex = next;
                        break;
                    }
                }
            }
            if (groupByIndex < 0) return;
            HashSet<string> grouped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects every Word token after GROUP BY, unquoted, up to ORDER, HAVING or ";". A
            // qualified t.col adds both t and col.
            for (int j = context.Next(groupByEndIndex); j >= 0 && j <= context.Last; j = context.Next(j))
            {
                if (context.IsWord(j, "ORDER") || context.IsWord(j, "HAVING") || context.IsSymbol(j, ";")) break;
                if (context.Tokens[j].Kind == SqlTokenKind.Word) grouped.Add(SqlTokenizer.Unquote(context.Tokens[j]));
            }
            int selectIndex = context.IndexOfWord("SELECT");
            if (selectIndex < 0) return;
            int fromIndex = -1;
            // Unlike MissingAsAlias, this takes the first FROM after SELECT at any depth.
            for (int i = context.Next(selectIndex); i >= 0 && i <= context.Last; i = context.Next(i))
            {
                if (context.IsWord(i, "FROM")) { fromIndex = i; break; }
            }
            if (fromIndex < 0) return;
            RuleDefinition rule = Rule("group-by-missing-column");
            int selectDepth = context.DepthAt(selectIndex);
            for (int j = context.Next(selectIndex); j >= 0 && j < fromIndex; j = context.Next(j))
            {
                if (context.Tokens[j].Kind != SqlTokenKind.Word) continue;
                // Only words at the SELECT's own depth are checked.
                if (context.DepthAt(j) != selectDepth) continue;
                int next = context.Next(j);
                // For t.col, t is skipped as the qualifier, while col is still checked on the next
                // step.
                if (next >= 0 && context.IsSymbol(next, ".")) continue; // qualified: table.column
                string name = SqlTokenizer.Unquote(context.Tokens[j]);
                if (grouped.Contains(name)) continue;
                if (context.Scope.SelectAliases.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                int previous = context.Previous(j);
                if (previous >= 0 && context.IsWord(previous, "AS")) continue; // the right side of an alias
                // For "SELECT a, b FROM t GROUP BY a", grouped holds a, so b is reported on its
                // own token.
                context.Add(rule, context.Tokens[j].Start, context.Tokens[j].Length);
            }
        }

        //
        // HAVING without GROUP BY: the HAVING clause acts as a WHERE on the whole result
        // set, which is very rarely intended.
        //
        private static void HavingWithoutGroupBy(RuleContext context)
        {
            // The finding is placed on the first HAVING that IndexOfWord returns.
            int having = context.IndexOfWord("HAVING");
            if (having < 0) return;
            // Any GROUP BY from First to Last suppresses the finding, wherever it sits in the
            // scope.
            for (int i = context.First; i <= context.Last; i++)
            {
                if (context.IsWord(i, "GROUP") && context.Next(i) >= 0 && context.IsWord(context.Next(i), "BY")) return;
            }
            RuleDefinition rule = Rule("having-without-group-by");
            context.Add(rule, context.Tokens[having].Start, context.Tokens[having].Length);
        }

        //
        // VARCHAR/NVARCHAR without length: defaults to 1 character (or 30 in some
        // contexts), silently truncating real data. The fix is to always write the
        // explicit length.
        //
        private static void VarcharWithoutLength(RuleContext context)
        {
            RuleDefinition rule = Rule("varchar-without-length");
            for (int i = context.First; i <= context.Last; i++)
            {
                // Word(i) gives the token's word text, compared below without case against six
                // character and binary type names.
                string word = context.Word(i);
                if (string.Equals(word, "VARCHAR", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(word, "NVARCHAR", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(word, "CHAR", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(word, "NCHAR", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(word, "VARBINARY", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(word, "BINARY", StringComparison.OrdinalIgnoreCase))
                {
                    int next = context.Next(i);
                    if (next >= 0 && !context.IsSymbol(next, "("))
                    {
                        // Reported only when ")" or "," directly follows the type. CAST(x AS
                        // varchar) and "a varchar, b int" are reported; varchar(20) is already
                        // excluded by the "(" test above.
                        if (context.IsSymbol(next, ")") || context.IsSymbol(next, ",")) // in a DECLARE / CREATE TABLE
                        {
                            context.Add(rule, context.Tokens[i].Start, context.Tokens[i].Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts at the "(" itself, so depth becomes 1 at once. Returns the index that brings
        /// depth back to zero, or -1 when it is not closed by Last. Tokens ( a ( b ) ) at indexes 5
        /// to 10 return 10.
        /// </summary>
        private static int FindClosing(RuleContext context, int openIndex)
        {
            int depth = 0;
            for (int i = openIndex; i <= context.Last; i++)
            {
                if (context.IsSymbol(i, "(")) { depth++; continue; }
                if (context.IsSymbol(i, ")"))
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// True for seven aggregate names, compared without case. NonSargablePredicate calls it to
        /// let aggregates stand in predicates.
        /// </summary>
        private static bool IsAggregate(string word)
        {
            return string.Equals(word, "COUNT", StringComparison.OrdinalIgnoreCase) || string.Equals(word, "SUM", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(word, "AVG", StringComparison.OrdinalIgnoreCase) || string.Equals(word, "MIN", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(word, "MAX", StringComparison.OrdinalIgnoreCase) || string.Equals(word, "STRING_AGG", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(word, "STDEV", StringComparison.OrdinalIgnoreCase);
        }
    }
}
