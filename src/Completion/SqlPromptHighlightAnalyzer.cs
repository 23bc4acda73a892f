/*
 * Works out which text spans to highlight when the caret sits on a name in a T-SQL buffer. It
 * first keeps the non-keyword word tokens from SqlDocumentModel and picks the one under the caret.
 * It then parses the text with ScriptDom to find the enclosing statement and the innermost query
 * specification, which bound later matching. Variables are matched by text across the whole batch.
 * Other names are matched by text within the scope only when they don't resolve to a parsed column
 * or table; semantic passes then add matching objects, tables with their aliases and qualified
 * columns, same-named columns and INSERT target/source column pairs. If parsing throws, only the
 * text pass runs and statement bounds come from the model's ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MSSQLTool.Model;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace MSSQLTool.Completion
{
    internal static class SqlPromptHighlightAnalyzer
    {
        /// <summary>
        /// Returns start/length spans into sql for every place linked to the name at caretOffset;
        /// an empty list means nothing to highlight. Add drops exact duplicates, so the passes
        /// below can add the same span freely.
        /// </summary>
        public static List<HighlightSpan> Analyze(string sql, int caretOffset)
        {
            var spans = new List<HighlightSpan>();
            // caretOffset equal to sql.Length is accepted because the caret may sit after the last
            // character; other out-of-range input returns the empty list instead of throwing.
            if (string.IsNullOrEmpty(sql) ||
                caretOffset < 0 ||
                caretOffset > sql.Length)
            {
                return spans;
            }

            // A cheap character check skips tokenizing and parsing when the caret touches only
            // whitespace or punctuation, or sits on a word from KeywordSet.
            if (!CaretIsOnIdentifier(sql, caretOffset))
            {
                return spans;
            }

            SqlDocumentModel model = SqlDocumentModel.Get(sql);
            // Text holds SqlTokenizer.Unquote's result, so comparisons use the unquoted name,
            // while Start and Length keep the token's own extent in sql.
            List<Token> all = new List<Token>();
            foreach (SqlToken token in model.Tokens)
            {
                if (token.Kind != SqlTokenKind.Word)
                {
                    continue;
                }

                string text = SqlTokenizer.Unquote(token);
                if (!string.IsNullOrEmpty(text) && !IsKeyword(text))
                {
                    all.Add(new Token
                    {
                        Start = token.Start,
                        Length = token.Length,
                        Text = text
                    });
                }
            }

            // Both ends of each token are inclusive, so a caret just after the last character
            // still selects the token; if two tokens touch the caret, LastOrDefault takes the
            // later one.
            Token current = all.LastOrDefault(t =>
                t.Start <= caretOffset &&
                caretOffset <= t.Start + t.Length) ??
                all.LastOrDefault(t => t.Start + t.Length == caretOffset);

            // The parse error list is discarded, so a script that ScriptDom still builds from
            // broken text is used as is. An exception leaves script null, and later code falls
            // back to text-only matching. The true argument makes double-quoted names parse as
            // identifiers.
            TSqlScript script = null;
            try
            {
                TSqlParser parser = new TSql170Parser(true);
                script = parser.Parse(new StringReader(sql), out _) as TSqlScript;
            }
            catch (Exception)
            {
            }

            // ScriptDom offsets are character offsets into sql, so they compare directly with
            // caretOffset; the first statement whose inclusive range holds the caret wins.
            TSqlStatement statement = script == null
                ? null
                : script.Batches
                    .SelectMany(b => b.Statements)
                    .FirstOrDefault(s =>
                        s.StartOffset <= caretOffset &&
                        caretOffset <= s.StartOffset + s.FragmentLength);
            int statementStart;
            int statementEnd;
            if (statement != null)
            {
                statementStart = statement.StartOffset;
                statementEnd = statement.StartOffset + statement.FragmentLength;
            }
            else
            {
                // Without a parsed statement, the model's statement range is used, or the whole
                // text when the model has none.
                SqlStatementRange range = model.StatementAt(caretOffset);
                statementStart = range?.Start ?? 0;
                statementEnd = range == null ? sql.Length : range.Start + range.Length;
            }
            // Variables are batch-scoped, so every token with the same text (case-insensitive)
            // anywhere in the batch is highlighted, not just those in the statement.
            // Named-argument targets of an EXEC in this statement are excluded: in "EXEC p @id =
            // @id" only the second @id is the variable, while the first names the procedure's
            // parameter.
            if (current != null && current.Text.StartsWith("@", StringComparison.Ordinal))
            {
                SqlStatementRange batch = model.Statements.InBatch(caretOffset);
                int batchStart = batch?.Start ?? 0;
                int batchEnd = batch == null ? sql.Length : batch.Start + batch.Length;
                HashSet<int> assignments = AssignmentTargetPositions(
                    model,
                    statementStart,
                    statementEnd);
                foreach (Token token in all)
                {
                    if (token.Start >= batchStart &&
                        token.Start + token.Length <= batchEnd &&
                        string.Equals(
                            token.Text,
                            current.Text,
                            StringComparison.OrdinalIgnoreCase) &&
                        !assignments.Contains(token.Start))
                    {
                        Add(spans, token.Start, token.Length);
                    }
                }
                return spans;
            }

            // Narrowing to the smallest SELECT around the caret keeps a subquery's names apart
            // from the outer query's. Without a parse tree or such a query, the statement bounds
            // are used.
            int scopeStart = statementStart;
            int scopeEnd = statementEnd;
            if (script != null)
            {
                QueryScopeVisitor scope = new QueryScopeVisitor(caretOffset);
                script.Accept(scope);
                QuerySpecification query = scope.Best;

                if (query != null)
                {
                    scopeStart = query.StartOffset;
                    scopeEnd = query.StartOffset + query.FragmentLength;
                }
            }

            // The visitor records every table, column, object and pair in the whole script; each
            // pass below filters by scope itself.
            SemanticVisitor visitor = new SemanticVisitor();
            if (script != null)
            {
                script.Accept(visitor);
            }

            // A column is matched by position, so the caret token must start exactly where the
            // column's last identifier starts.
            ColumnRef currentColumn = current == null
                ? null
                : visitor.Columns.FirstOrDefault(c => c.Start == current.Start);
            // True when the caret is on the last part of a name like t.id; the qualifier then
            // limits the column pass to references with the same qualifier.
            bool qualifiedColumn = currentColumn != null &&
                                   !string.IsNullOrWhiteSpace(currentColumn.Qualifier);
            // The caret is on an in-scope table's name or alias. IsSameToken needs a positive
            // length, so a table without an alias (AliasStart 0, AliasLength 0) can't match a
            // token at offset 0.
            TableRef currentTable = current == null
                ? null
                : visitor.Tables.FirstOrDefault(t =>
                    InStatement(scopeStart, scopeEnd, t.NameStart) &&
                    (IsSameToken(
                         current,
                         t.NameStart,
                         t.NameLength) ||
                     IsSameToken(
                         current,
                         t.AliasStart,
                         t.AliasLength)));
            bool semanticContext = currentColumn != null ||
                                  currentTable != null;
            HashSet<int> assignmentTargets = AssignmentTargetPositions(
                model,
                scopeStart,
                scopeEnd);

            // The plain text pass runs only when the caret name isn't a parsed column or table,
            // which covers every name when parsing failed. EXEC named-argument targets in scope
            // are skipped, as in the variable branch.
            if (current != null && !qualifiedColumn && !semanticContext)
            {
                foreach (Token token in all)
                {
                    if (token.Start >= scopeStart &&
                        token.Start + token.Length <= scopeEnd &&
                        string.Equals(
                            token.Text,
                            current.Text,
                            StringComparison.OrdinalIgnoreCase) &&
                        !assignmentTargets.Contains(token.Start))
                    {
                        Add(spans, token.Start, token.Length);
                    }
                }
            }

            // Without a parse tree the visitor lists are empty, so the remaining passes could add
            // nothing.
            if (script == null)
            {
                return spans;
            }

            if (current != null)
            {
                // Object names match case-insensitively. Schemas need to agree only when both
                // sides have one, so dbo.T matches T, but dbo.T doesn't match s.T.
                ObjectRef currentObject = visitor.Objects.FirstOrDefault(o =>
                    o.Start == current.Start);
                if (currentObject != null)
                {
                    foreach (ObjectRef item in visitor.Objects)
                    {
                        if (string.Equals(
                                item.Name,
                                currentObject.Name,
                                StringComparison.OrdinalIgnoreCase) &&
                            (string.IsNullOrEmpty(currentObject.Schema) ||
                             string.IsNullOrEmpty(item.Schema) ||
                             string.Equals(
                                 item.Schema,
                                 currentObject.Schema,
                                 StringComparison.OrdinalIgnoreCase)))
                        {
                            Add(spans, item.Start, item.Length);
                        }
                    }
                }
            }

            // Tables are matched by text rather than position, so the caret on any occurrence of a
            // table name or alias in scope triggers this pass for every table ref with that text.
            if (current != null)
            {
                foreach (TableRef table in visitor.Tables)
                {
                    if (!InStatement(scopeStart, scopeEnd, table.NameStart))
                    {
                        continue;
                    }

                    bool tableToken =
                        Matches(current, table.Name) ||
                        Matches(current, table.Alias);
                    if (!tableToken)
                    {
                        continue;
                    }

                    // Example: in "SELECT o.id FROM Orders o JOIN Orders o2", the caret on Orders
                    // highlights both Orders names and the aliases o and o2, plus the id of o.id,
                    // because that column is qualified by an alias of a matching table.
                    foreach (TableRef item in visitor.Tables)
                    {
                        if (InStatement(scopeStart, scopeEnd, item.NameStart) &&
                            (string.Equals(
                                item.Name,
                                table.Name,
                                StringComparison.OrdinalIgnoreCase) ||
                             (!string.IsNullOrEmpty(table.Alias) &&
                              string.Equals(
                                  item.Alias,
                                  table.Alias,
                                  StringComparison.OrdinalIgnoreCase))))
                        {
                            Add(spans, item.NameStart, item.NameLength);
                            if (item.AliasLength > 0)
                            {
                                Add(spans, item.AliasStart, item.AliasLength);
                            }
                        }
                    }

                    foreach (ColumnRef column in visitor.Columns)
                    {
                        if (!InStatement(scopeStart, scopeEnd, column.Start))
                        {
                            continue;
                        }

                        // Column spans cover only the last identifier, so for o.id the highlighted
                        // text is id, not the qualifier.
                        if (!string.IsNullOrEmpty(column.Qualifier) &&
                            (string.Equals(
                                 column.Qualifier,
                                 table.Alias,
                                 StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(
                                 column.Qualifier,
                                 table.Name,
                                 StringComparison.OrdinalIgnoreCase)))
                        {
                            Add(spans, column.Start, column.Length);
                        }
                    }
                }

                // Column pass: with the caret on an unqualified id, every in-scope id is
                // highlighted whatever its qualifier. With the caret on t.id, only columns whose
                // qualifier equals t (case-insensitive) are highlighted, so a bare id or s.id is
                // left out.
                foreach (ColumnRef column in visitor.Columns)
                {
                    if (!InStatement(scopeStart, scopeEnd, column.Start) ||
                        !Matches(current, column.Name))
                    {
                        continue;
                    }

                    if (qualifiedColumn &&
                        !string.Equals(
                            column.Qualifier,
                            currentColumn.Qualifier,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    foreach (ColumnRef item in visitor.Columns)
                    {
                        if (InStatement(scopeStart, scopeEnd, item.Start) &&
                            string.Equals(
                                item.Name,
                                column.Name,
                                StringComparison.OrdinalIgnoreCase) &&
                            (!qualifiedColumn ||
                             string.Equals(
                                 item.Qualifier,
                                 currentColumn.Qualifier,
                                 StringComparison.OrdinalIgnoreCase)))
                        {
                            Add(spans, item.Start, item.Length);
                        }
                    }
                }
            }

            // Pairs are filtered by statement, not query scope, because an INSERT's column list
            // lies outside the SELECT's query specification. A pair lights up when the caret is
            // inside either end or the caret name equals either column name. For example, in
            // "INSERT INTO T (a, b) SELECT x, y FROM S" the caret on b highlights b and y.
            foreach (ColumnPair pair in visitor.Pairs)
            {
                if (!InStatement(statementStart, statementEnd, pair.TargetStart))
                {
                    continue;
                }

                // The caret checks also cover non-column sources such as a literal in VALUES,
                // where no word token is under the caret and current is null.
                if (Contains(pair.TargetStart, pair.TargetLength, caretOffset) ||
                    Contains(pair.SourceStart, pair.SourceLength, caretOffset) ||
                    (current != null &&
                     (Matches(current, pair.TargetName) ||
                      Matches(current, pair.SourceName))))
                {
                    Add(spans, pair.TargetStart, pair.TargetLength);
                    Add(spans, pair.SourceStart, pair.SourceLength);
                }
            }

            // current is null when the caret isn't on a word token, for example inside a string
            // literal, hence the placeholder in the log.
            string tokenText = current?.Text ?? "<literal>";
            string pairs = string.Join(
                "; ",
                visitor.Pairs.Select(p => p.TargetName + "<-" + p.SourceName));
            // The logger may be null; when it is, nothing is logged.
            MSSQLToolPackage._logger?.Debug(
                $"SQL-HIGHLIGHT token='{tokenText}' " +
                $"qualifier='{currentColumn?.Qualifier}' caret={caretOffset} " +
                $"statement=[{statementStart},{statementEnd}] " +
                $"scope=[{scopeStart},{scopeEnd}] " +
                $"tables={visitor.Tables.Count} columns={visitor.Columns.Count} " +
                $"objects={visitor.Objects.Count} " +
                $"pairs={visitor.Pairs.Count} spans={spans.Count} " +
                $"pairs=[{pairs}]");
            return spans;
        }

        /// <summary>
        /// A non-keyword word token: Start and Length locate it in sql, and Text is the unquoted
        /// name.
        /// </summary>
        private sealed class Token
        {
            public int Start;
            public int Length;
            public string Text;
        }

        /// <summary>
        /// One identifier naming a schema object or Service Broker object. Start and Length cover
        /// only that identifier, and Schema is null when the name has no schema part.
        /// </summary>
        private sealed class ObjectRef
        {
            public string Name;
            public string Schema;
            public int Start;
            public int Length;
        }

        /// <summary>
        /// Finds the shortest QuerySpecification whose inclusive range holds the caret. A nested
        /// query lies inside the query that contains it and so is shorter, so the innermost one
        /// wins; on equal lengths the first one visited is kept.
        /// </summary>
        private sealed class QueryScopeVisitor : TSqlFragmentVisitor
        {
            private readonly int caret;

            public QueryScopeVisitor(int caret)
            {
                this.caret = caret;
            }

            public QuerySpecification Best { get; private set; }

            public override void Visit(QuerySpecification node)
            {
                if (node.StartOffset > caret ||
                    caret > node.StartOffset + node.FragmentLength)
                {
                    return;
                }

                if (Best == null ||
                    node.FragmentLength < Best.FragmentLength)
                {
                    Best = node;
                }
            }
        }

        /// <summary>
        /// Collects positions of names from the parse tree without any scoping; Analyze filters
        /// them by range afterwards.
        /// </summary>
        private sealed class SemanticVisitor : TSqlFragmentVisitor
        {
            /// <summary>
            /// For db.dbo.T the last part, T, is the object and the part before it, dbo, is the
            /// schema. Table names in FROM clauses are SchemaObjectNames too, so they also land in
            /// Objects.
            /// </summary>
            public override void Visit(SchemaObjectName node)
            {
                var identifiers = node?.Identifiers;
                if (identifiers == null ||
                    identifiers.Count == 0)
                {
                    return;
                }

                Identifier identifier = identifiers[identifiers.Count - 1];
                string schema = identifiers.Count > 1
                    ? identifiers[identifiers.Count - 2].Value
                    : null;
                AddObject(identifier, schema);
            }

            public override void Visit(MessageTypeStatementBase node)
            {
                AddObject(node?.Name, null);
            }

            /// <summary>
            /// QueueName is a SchemaObjectName and is recorded through the overload above.
            /// AddObject skips a start offset it has already seen, so a later visit of the same
            /// name adds nothing.
            /// </summary>
            public override void Visit(AlterCreateServiceStatementBase node)
            {
                AddObject(node?.Name, null);
                if (node?.QueueName != null)
                {
                    Visit(node.QueueName);
                }
            }

            public override void Visit(CreateContractStatement node)
            {
                AddObject(node?.Name, null);
            }

            public override void Visit(ContractMessage node)
            {
                AddObject(node?.Name, null);
            }

            public override void Visit(ServiceContract node)
            {
                AddObject(node?.Name, null);
            }

            /// <summary>
            /// The Identifier is null when the name is written as a value rather than an
            /// identifier, and AddObject ignores null.
            /// </summary>
            public override void Visit(SendStatement node)
            {
                AddObject(node?.MessageTypeName?.Identifier, null);
            }

            public override void Visit(BeginDialogStatement node)
            {
                AddObject(node?.InitiatorServiceName?.Identifier, null);
                AddObject(node?.ContractName?.Identifier, null);
            }

            /// <summary>
            /// Skips null or empty names and any identifier whose start offset is already recorded,
            /// so each position appears once however many visits reach it.
            /// </summary>
            private void AddObject(Identifier identifier, string schema)
            {
                if (identifier == null || string.IsNullOrEmpty(identifier.Value))
                {
                    return;
                }

                if (Objects.Any(o => o.Start == identifier.StartOffset))
                {
                    return;
                }

                Objects.Add(new ObjectRef
                {
                    Name = identifier.Value,
                    Schema = string.IsNullOrEmpty(schema) ? null : schema,
                    Start = identifier.StartOffset,
                    Length = identifier.FragmentLength
                });
            }

            /// <summary>
            /// BaseIdentifier is the last part of the name, so dbo.Orders is recorded at the Orders
            /// identifier. AliasLength 0 marks a table without an alias.
            /// </summary>
            public override void Visit(NamedTableReference node)
            {
                Identifier name = node.SchemaObject?.BaseIdentifier;
                if (name == null)
                {
                    return;
                }

                Tables.Add(new TableRef
                {
                    Name = name.Value,
                    Alias = node.Alias?.Value,
                    NameStart = name.StartOffset,
                    NameLength = name.FragmentLength,
                    AliasStart = node.Alias?.StartOffset ?? 0,
                    AliasLength = node.Alias?.FragmentLength ?? 0
                });
            }

            /// <summary>
            /// Start covers only the last identifier, and Qualifier is the part right before it, so
            /// s.t.id gives Name id and Qualifier t.
            /// </summary>
            public override void Visit(ColumnReferenceExpression node)
            {
                var identifiers = node.MultiPartIdentifier?.Identifiers;
                if (identifiers == null || identifiers.Count == 0)
                {
                    return;
                }

                Identifier identifier = identifiers[identifiers.Count - 1];
                Columns.Add(new ColumnRef
                {
                    Name = identifier.Value,
                    Qualifier = identifiers.Count > 1
                        ? identifiers[identifiers.Count - 2].Value
                        : null,
                    Start = identifier.StartOffset,
                    Length = identifier.FragmentLength
                });
            }

            /// <summary>
            /// Pairs columns by position: the i-th listed column goes with the i-th select element
            /// or the i-th value of the first VALUES row, stopping at the shorter list. Non-scalar
            /// select elements such as * are skipped, but their index still counts, so later
            /// elements keep their positions. An INSERT without a column list records no pairs.
            /// </summary>
            public override void Visit(InsertStatement node)
            {
                InsertSpecification spec = node.InsertSpecification;
                if (spec?.Columns == null || spec.Columns.Count == 0)
                {
                    return;
                }

                if (spec.InsertSource is SelectInsertSource selectSource)
                {
                    QuerySpecification query = FindQuery(selectSource.Select);
                    if (query?.SelectElements == null)
                    {
                        return;
                    }

                    for (int index = 0;
                         index < spec.Columns.Count && index < query.SelectElements.Count;
                         index++)
                    {
                        if (query.SelectElements[index] is SelectScalarExpression scalar &&
                            scalar.Expression != null)
                        {
                            AddPair(spec.Columns[index], scalar.Expression);
                        }
                    }
                    return;
                }

                if (spec.InsertSource is ValuesInsertSource valuesSource)
                {
                    RowValue first = valuesSource.RowValues?.FirstOrDefault();
                    if (first?.ColumnValues == null)
                    {
                        return;
                    }

                    for (int index = 0;
                         index < spec.Columns.Count && index < first.ColumnValues.Count;
                         index++)
                    {
                        AddPair(
                            spec.Columns[index],
                            first.ColumnValues[index]);
                    }
                }
            }

            /// <summary>
            /// The target span is the column's last identifier. The source span is the last
            /// identifier when the source is a column, otherwise the whole expression, such as a
            /// literal or a function call, and then SourceName stays null. A pair with the same
            /// target and source starts is recorded once.
            /// </summary>
            private void AddPair(
                ColumnReferenceExpression targetRef,
                ScalarExpression sourceExpression)
            {
                Identifier target = targetRef?.MultiPartIdentifier?
                    .Identifiers?
                    .LastOrDefault();
                if (target == null || sourceExpression == null)
                {
                    return;
                }

                Identifier source = (sourceExpression as ColumnReferenceExpression)?
                    .MultiPartIdentifier?
                    .Identifiers?
                    .LastOrDefault();
                int sourceStart = source?.StartOffset ?? sourceExpression.StartOffset;
                int sourceLength = source?.FragmentLength ?? sourceExpression.FragmentLength;
                if (sourceLength <= 0)
                {
                    return;
                }

                if (Pairs.Any(p =>
                        p.TargetStart == target.StartOffset &&
                        p.SourceStart == sourceStart))
                {
                    return;
                }

                Pairs.Add(new ColumnPair
                {
                    TargetName = target.Value,
                    TargetStart = target.StartOffset,
                    TargetLength = target.FragmentLength,
                    SourceName = source?.Value,
                    SourceStart = sourceStart,
                    SourceLength = sourceLength
                });
            }

            /// <summary>
            /// Descends through parentheses and the left branch of set operations such as UNION, so
            /// "SELECT a ... UNION SELECT b ..." pairs against the first SELECT's list.
            /// </summary>
            private static QuerySpecification FindQuery(
                QueryExpression expression)
            {
                if (expression is QuerySpecification query)
                {
                    return query;
                }
                if (expression is QueryParenthesisExpression parenthesis)
                {
                    return FindQuery(parenthesis.QueryExpression);
                }
                if (expression is BinaryQueryExpression binary)
                {
                    return FindQuery(binary.FirstQueryExpression);
                }
                return null;
            }

            /// <summary>
            /// Each list fills in visit order and keeps entries from every statement in the script.
            /// </summary>
            public List<TableRef> Tables { get; } = new List<TableRef>();
            public List<ColumnRef> Columns { get; } = new List<ColumnRef>();
            public List<ColumnPair> Pairs { get; } = new List<ColumnPair>();
            public List<ObjectRef> Objects { get; } = new List<ObjectRef>();
        }

        /// <summary>
        /// AliasStart and AliasLength are 0 when the table has no alias.
        /// </summary>
        private sealed class TableRef
        {
            public string Name;
            public string Alias;
            public int NameStart;
            public int NameLength;
            public int AliasStart;
            public int AliasLength;
        }

        /// <summary>
        /// Start and Length cover only the column name part; Qualifier is null for single-part
        /// names.
        /// </summary>
        private sealed class ColumnRef
        {
            public string Name;
            public string Qualifier;
            public int Start;
            public int Length;
        }

        /// <summary>
        /// SourceName is null when the source isn't a column reference; the source span then covers
        /// the whole expression.
        /// </summary>
        private sealed class ColumnPair
        {
            public string TargetName;
            public string SourceName;
            public int TargetStart;
            public int TargetLength;
            public int SourceStart;
            public int SourceLength;
        }

        private static HashSet<int> AssignmentTargetPositions(
            SqlDocumentModel model,
            int start,
            int end)
        {
            var result = new HashSet<int>();
            var tokens = model.Tokens;
            int index = 0;
            // Skips tokens that begin before the range; this assumes model.Tokens is ordered by
            // Start.
            while (index < tokens.Count && tokens[index].Start < start)
            {
                index++;
            }

            bool inExecute = false;
            int executeIndex = -1;
            for (int scan = index;
                 scan < tokens.Count && tokens[scan].Start < end;
                 scan++)
            {
                SqlToken token = tokens[scan];
                // The token must be a Keyword kind, so EXEC inside a quoted name or a string is
                // not taken; only the first EXEC in the range is used.
                if (token.Kind == SqlTokenKind.Keyword &&
                    (IsWord(token, "EXEC") ||
                     IsWord(token, "EXECUTE")))
                {
                    inExecute = true;
                    executeIndex = scan;
                    break;
                }
            }

            if (!inExecute)
            {
                return result;
            }

            for (int variableIndex = executeIndex + 1;
                 variableIndex < tokens.Count &&
                 tokens[variableIndex].Start < end;
                 variableIndex++)
            {
                SqlToken variable = tokens[variableIndex];
                if (variable.Kind != SqlTokenKind.Word ||
                    !variable.Text.StartsWith("@", StringComparison.Ordinal))
                {
                    continue;
                }

                int equalsIndex = variableIndex + 1;
                while (equalsIndex < tokens.Count &&
                       tokens[equalsIndex].Kind == SqlTokenKind.Comment)
                {
                    equalsIndex++;
                }
                if (equalsIndex >= tokens.Count ||
                    tokens[equalsIndex].Text != "=")
                {
                    continue;
                }

                bool hasProcedure = false;
                for (int executePosition = executeIndex + 1;
                     executePosition < variableIndex;
                     executePosition++)
                {
                    SqlToken candidate = tokens[executePosition];
                    if (candidate.Kind == SqlTokenKind.Word &&
                        !candidate.Text.StartsWith(
                            "@",
                            StringComparison.Ordinal))
                    {
                        hasProcedure = true;
                        break;
                    }
                }

                if (hasProcedure)
                {
                    result.Add(variable.Start);
                }
            }

            return result;
        }

        private static bool IsWord(SqlToken token, string value)
        {
            return string.Equals(
                token.Text,
                value,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null or blank value never matches, so a missing alias or a null SourceName can't match
        /// the caret token.
        /// </summary>
        private static bool Matches(Token token, string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   string.Equals(
                       token.Text,
                       value,
                       StringComparison.OrdinalIgnoreCase);
        }

        private static bool Matches(Token token, Identifier value)
        {
            return value != null && Matches(token, value.Value);
        }

        /// <summary>
        /// Compares by position only, not text; a zero length marks an absent alias and never
        /// matches.
        /// </summary>
        private static bool IsSameToken(Token token, int start, int length)
        {
            return length > 0 && token.Start == start;
        }

        /// <summary>
        /// Inclusive at both ends, so start 10, length 3 covers offsets 10 through 13, including
        /// the caret right after the last character.
        /// </summary>
        private static bool Contains(int start, int length, int offset)
        {
            return start <= offset &&
                   offset <= start + length;
        }

        /// <summary>
        /// The end is inclusive, matching how scope bounds are computed as start plus length.
        /// </summary>
        private static bool InStatement(int start, int end, int offset)
        {
            return offset >= start && offset <= end;
        }

        /// <summary>
        /// Skips empty spans and exact start/length duplicates; spans that only overlap are all
        /// kept.
        /// </summary>
        private static void Add(
            List<HighlightSpan> spans,
            int start,
            int length)
        {
            if (length <= 0)
            {
                return;
            }

            if (spans.Any(s => s.Start == start && s.Length == length))
            {
                return;
            }

            spans.Add(new HighlightSpan
            {
                Start = start,
                Length = length
            });
        }

        /// <summary>
        /// The words treated as keywords, compared case-insensitively, both in the caret check and
        /// when filtering word tokens. A word missing from this set counts as a name.
        /// </summary>
        private static readonly HashSet<string> KeywordSet =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "SELECT", "FROM", "WHERE", "JOIN", "INNER", "LEFT", "RIGHT",
                "FULL", "OUTER", "CROSS", "ON", "GROUP", "BY", "ORDER",
                "HAVING", "INSERT", "INTO", "VALUES", "UPDATE", "SET",
                "DELETE", "CREATE", "ALTER", "DROP", "TABLE", "VIEW",
                "FUNCTION", "PROCEDURE", "AS", "AND", "OR", "NOT",
                "NULL", "IS", "IN", "LIKE", "BETWEEN", "EXISTS", "CASE",
                "WHEN", "THEN", "ELSE", "END", "DECLARE", "BEGIN",
                "COMMIT", "ROLLBACK", "WITH", "UNION", "ALL", "DISTINCT",
                "TOP", "INTO", "IF", "WHILE", "EXEC", "EXECUTE",
                "RETURN", "GO", "USE", "PRINT", "MERGE", "USING",
                "OUTPUT"
            };

        private static bool IsKeyword(string value)
        {
            return KeywordSet.Contains(value);
        }

        /// <summary>
        /// The caret counts when a word character or a name quote ([, ] or ") touches it on either
        /// side. The word run around it is then grown both ways and rejected if it is a keyword.
        /// For "FROM [Order Details]" with the caret just before "[", no word characters lie around
        /// the caret, so start equals end and the caret is accepted.
        /// </summary>
        private static bool CaretIsOnIdentifier(string sql, int caretOffset)
        {
            // Clamping keeps the character reads below in range for any caret value.
            int normalized = Math.Max(0, Math.Min(caretOffset, sql.Length));
            bool nearBracket =
                (normalized > 0 && IsNameQuote(sql[normalized - 1])) ||
                (normalized < sql.Length && IsNameQuote(sql[normalized]));
            if (!IsWordAt(sql, normalized - 1) &&
                !IsWordAt(sql, normalized) &&
                !nearBracket)
            {
                return false;
            }

            int start = normalized;
            while (start > 0 && IsWordChar(sql[start - 1]))
            {
                start--;
            }

            int end = normalized;
            while (end < sql.Length && IsWordChar(sql[end]))
            {
                end++;
            }

            if (end == start)
            {
                return true;
            }

            string token = sql.Substring(start, end - start);
            return !IsKeyword(token);
        }

        private static bool IsWordAt(string sql, int index)
        {
            return index >= 0 && index < sql.Length &&
                   IsWordChar(sql[index]);
        }

        private static bool IsNameQuote(char value)
        {
            return value == '[' || value == ']' || value == '"';
        }

        private static bool IsWordChar(char value)
        {
            return char.IsLetterOrDigit(value) ||
                   value == '_' ||
                   value == '@' ||
                   value == '#' ||
                   value == '$';
        }
    }
}
