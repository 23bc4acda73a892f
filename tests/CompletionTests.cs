/*
 * Tests the SQL completion pipeline from raw text to an edited document. SqlStatementWindow cuts
 * out the statement and batch around the caret, and SqlCompletionAnalyzer.Analyze turns the text
 * on each side of the caret into a CompletionContext. BuildCandidates fills that context from a
 * MetadataSnapshot plus the script's temp tables and declared variables, then MatchItem and
 * FilterCandidates score and order the items, with CompletionUsageStore lifting items used before.
 * CompletionSession drives all of this against a StringEditorHost. Other tests cover schema-change
 * detection, caret slot resolution, debug reports and popup placement, and tests that touch the
 * usage file point it at a DataFolder file and reset it in finally.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using MSSQLTool.Completion;
using MSSQLTool.Editor;
using Xunit;

namespace MSSQLTool.Tests
{
    [Collection(DataFolder.Name)]
    public class CompletionTests
    {
        /// <summary>
        /// dbo.Orders and dbo.OrderItems share OrderId; sales.Customers, the view dbo.OrderTotals,
        /// the procedure dbo.usp_GetOrders (@CustomerId, @Since) and the scalar function dbo.fn_Tax.
        /// </summary>
        private static MetadataSnapshot Snapshot()
        {
            // 'srv|shop' is the scope that recorded use is stored under. Level 130 limits the
            // built-in functions offered, so STRING_SPLIT appears below but STRING_AGG does not.
            var snapshot = new MetadataSnapshot { Scope = "srv|shop", CompatibilityLevel = 130 };
            snapshot.Objects.Add(Table("dbo", "Orders", CompletionItemKind.Table, "OrderId", "CustomerId", "Total"));
            snapshot.Objects.Add(Table("dbo", "OrderItems", CompletionItemKind.Table, "OrderId", "Product"));
            snapshot.Objects.Add(Table("sales", "Customers", CompletionItemKind.Table, "CustomerId", "Name"));
            snapshot.Objects.Add(Table("dbo", "OrderTotals", CompletionItemKind.View, "CustomerId", "Amount"));
            snapshot.Objects.Add(Table("dbo", "usp_GetOrders", CompletionItemKind.Procedure));
            snapshot.Objects.Add(Table("dbo", "fn_Tax", CompletionItemKind.Function));
            snapshot.Parameters.Add(new RoutineParameterMetadata { ObjectName = "dbo.usp_GetOrders", Name = "@CustomerId", DataType = "int", Ordinal = 1 });
            snapshot.Parameters.Add(new RoutineParameterMetadata { ObjectName = "dbo.usp_GetOrders", Name = "@Since", DataType = "date", Ordinal = 2 });
            return snapshot;
        }

        /// <summary>
        /// Works for any object kind. Every column gets type int and a 1-based ordinal in the order
        /// given, which is the order that member candidates are expected in.
        /// </summary>
        private static DatabaseObjectMetadata Table(string schema, string name, CompletionItemKind kind, params string[] columns)
        {
            var table = new DatabaseObjectMetadata { Schema = schema, Name = name, Kind = kind };
            foreach (string column in columns) table.Columns.Add(new ColumnMetadata { Name = column, DataType = "int", Ordinal = table.Columns.Count + 1 });
            return table;
        }

        /// <summary>Analyzes sql as one statement with the caret at '|'.</summary>
        private static CompletionContext At(string sql, List<DatabaseObjectMetadata> locals = null, List<DeclaredVariableInfo> variables = null)
        {
            // The '|' is dropped, so the caret offset equals the length of the text before it. 130
            // is the compatibility level.
            int caret = sql.IndexOf('|');
            return SqlCompletionAnalyzer.Analyze(sql.Substring(0, caret), caret, sql.Substring(caret + 1), locals, 130, variables, null);
        }

        private static List<CompletionItem> Candidates(CompletionContext context)
        {
            // Uses default completion settings; the debug-report helper passes null instead.
            return SqlCompletionAnalyzer.BuildCandidates(context, Snapshot(), new SettingsManager.SqlCompletionSettings());
        }

        private static string[] Names(IEnumerable<CompletionItem> items, CompletionItemKind kind)
        {
            return items.Where(i => i.Kind == kind).Select(i => i.DisplayText).ToArray();
        }

        [Fact]
        public void FromAndJoinOfferTablesViewsAndTheScriptsTempTables()
        {
            // #recent comes from a separate script and is passed in as a local object next to the
            // snapshot's tables.
            List<DatabaseObjectMetadata> locals = SqlCompletionAnalyzer.CollectSessionLocalObjects("CREATE TABLE #recent (OrderId int);", 0, null, -1);
            CompletionContext context = At("SELECT * FROM |", locals);
            Assert.Equal(CompletionContextKind.DataSource, context.Kind);
            List<CompletionItem> items = Candidates(context);
            // Local temp tables come first, then catalog tables in snapshot order. Procedures and
            // functions are not data sources.
            Assert.Equal(new[] { "#recent", "dbo.Orders", "dbo.OrderItems", "sales.Customers" }, Names(items, CompletionItemKind.Table));
            Assert.Equal(new[] { "dbo.OrderTotals" }, Names(items, CompletionItemKind.View));
            Assert.DoesNotContain(items, i => i.Kind == CompletionItemKind.Procedure || i.Kind == CompletionItemKind.Function);
            // The inserted text carries a generated alias: o for dbo.Orders.
            Assert.Equal("dbo.Orders o", items.Single(i => i.DisplayText == "dbo.Orders").InsertText);

            context = At("SELECT * FROM dbo.Orders o JOIN |", locals);
            Assert.Equal(CompletionContextKind.Join, context.Kind);
            // The alias o is taken already.
            Assert.Equal("dbo.Orders o2", Candidates(context).Single(i => i.DisplayText == "dbo.Orders").InsertText);
            // After a schema only its sources, named without it.
            Assert.Equal(new[] { "Customers" }, Candidates(At("SELECT * FROM sales.|")).Select(i => i.DisplayText));
        }

        [Fact]
        public void AfterAnAliasDotTheColumnsOfItsTableAreOffered()
        {
            // The bracketed [dbo].[Orders] resolves to the same object as dbo.Orders, so alias o
            // maps to it even though the caret comes before FROM.
            CompletionContext context = At("SELECT o.| FROM [dbo].[Orders] o JOIN dbo.OrderItems i ON i.OrderId = o.OrderId");
            Assert.Equal(CompletionContextKind.Member, context.Kind);
            Assert.Equal("dbo.Orders", context.TargetObject);
            Assert.Equal(new[] { "OrderId", "CustomerId", "Total" }, Candidates(context).Select(i => i.DisplayText));
            // A CTE's columns come from its select list.
            context = At("WITH c AS (SELECT OrderId, Total AS Amount FROM dbo.Orders) SELECT c.Am| FROM c");
            // BuildCandidates does not narrow by the prefix: both CTE columns come back, though
            // only Amount starts with 'Am'.
            Assert.Equal("Am", context.Prefix);
            Assert.Equal(new[] { "OrderId", "Amount" }, Candidates(context).Select(i => i.DisplayText));
        }

        [Fact]
        public void SelectListAndWhereOfferTheColumnsOfEveryTableInScope()
        {
            const string from = " FROM dbo.Orders o JOIN dbo.OrderItems i ON i.OrderId = o.OrderId";
            List<CompletionItem> select = Candidates(At("SELECT |" + from));
            // A column two tables share is inserted with its alias.
            Assert.Equal(new[] { "o.OrderId", "CustomerId", "Total", "i.OrderId", "Product" },
                select.Where(i => i.Kind == CompletionItemKind.Column).Select(i => i.InsertText));
            // The alias o is offered too, as a Table-kind item.
            Assert.Contains("o", Names(select, CompletionItemKind.Table));

            CompletionContext where = At("SELECT *" + from + " WHERE |");
            Assert.Equal(CompletionContextKind.Predicate, where.Kind);
            // Display names stay unqualified, so the shared OrderId appears once for each table.
            Assert.Equal(new[] { "OrderId", "CustomerId", "Total", "OrderId", "Product" }, Names(Candidates(where), CompletionItemKind.Column));
            // What the condition takes next follows the predicate state.
            Assert.Equal(new[] { "IS NULL", "IS NOT NULL", "IN", "NOT IN", "LIKE", "NOT LIKE", "BETWEEN" },
                Candidates(At("SELECT *" + from + " WHERE o.Total |")).Select(i => i.DisplayText));
            // After a complete comparison, AND and OR lead the list.
            Assert.Equal(new[] { "AND", "OR" }, Candidates(At("SELECT *" + from + " WHERE o.Total > 5 |")).Take(2).Select(i => i.DisplayText));
        }

        [Fact]
        public void VariablesDeclaredEarlierInTheBatchAreOffered()
        {
            // GO splits the batches, so @old, declared before it, must not be offered.
            const string script = "DECLARE @old int;\nGO\nDECLARE @since date = GETDATE(), @top int;\nSELECT * FROM dbo.Orders WHERE Total > @|";
            string text = script.Replace("|", string.Empty);
            // Find takes the text without the '|' and the caret offset. The statement starts at
            // SELECT and the batch starts after GO.
            SqlStatementWindow window = SqlStatementWindow.Find(text, script.IndexOf('|'));
            Assert.Equal(text.IndexOf("SELECT"), window.Start);
            Assert.Equal(text.IndexOf("DECLARE @since"), window.BatchStart);
            // Only the batch text before the statement is searched for DECLAREs.
            List<DeclaredVariableInfo> batch = SqlCompletionAnalyzer.CollectDeclaredVariables(text.Substring(window.BatchStart, window.Start - window.BatchStart));
            CompletionContext context = SqlCompletionAnalyzer.Analyze(window.BeforeCaret, window.CaretColumn, window.AfterCaret, null, 130, batch, null);
            Assert.Equal(CompletionContextKind.Variable, context.Kind);
            Assert.Equal(new[] { "@since", "@top" }, Names(Candidates(context), CompletionItemKind.Parameter));

            // A routine's parameters count as declared; types keep their length.
            Assert.Equal(new[] { "@id:int", "@name:varchar(max)", "@rows:TABLE", "@d:decimal(9,2)" },
                SqlCompletionAnalyzer.CollectDeclaredVariables("CREATE PROCEDURE dbo.p @id int = 5, @name AS varchar(max) OUTPUT AS\n"
                    + "DECLARE @rows TABLE (a int), @d decimal(9, 2) = (SELECT 1)\nSELECT @d").Select(v => v.Name + ":" + v.Type));
        }

        [Fact]
        public void ExecOffersProceduresAndThenTheirParameters()
        {
            Assert.Equal(new[] { "dbo.usp_GetOrders" }, Candidates(At("EXEC |")).Select(i => i.DisplayText));
            // After a procedure name, its parameters follow in ordinal order, each inserted as
            // '@name = '.
            Assert.Equal(new[] { "@CustomerId = ", "@Since = " }, Candidates(At("EXEC dbo.usp_GetOrders |")).Select(i => i.InsertText));
        }

        [Fact]
        public void TempTablesCreatedEarlierInTheScriptAreOffered()
        {
            const string script = "CREATE TABLE #a (Id int NOT NULL, Name nvarchar(40), Price decimal(9,2));\n"
                + "SELECT o.*, 1 AS One INTO #b FROM dbo.Orders o;\n"
                + "-- CREATE TABLE #c (x int)\n";
            // The commented-out CREATE TABLE #c must not be collected.
            List<DatabaseObjectMetadata> locals = SqlCompletionAnalyzer.CollectSessionLocalObjects(script, 0, Snapshot(), -1);
            Assert.Equal(new[] { "#a", "#b" }, locals.Select(o => o.Name));
            // A CREATE TABLE column is nullable unless NOT NULL is written, and it keeps its type
            // text.
            Assert.Equal(new[] { "Id int NOT NULL", "Name nvarchar(40) NULL", "Price decimal(9,2) NULL" },
                locals[0].Columns.Select(c => c.Name + " " + c.TypeDisplay + (c.IsNullable ? " NULL" : " NOT NULL")));
            // SELECT o.* INTO copies the columns of the table behind o.
            Assert.Equal(new[] { "OrderId", "CustomerId", "Total", "One" }, locals[1].Columns.Select(c => c.Name));
            Assert.Equal(new[] { "OrderId", "CustomerId", "Total", "One" }, Candidates(At("SELECT b.| FROM #b b", locals)).Select(i => i.DisplayText));

            // DROP TABLE IF EXISTS removes #a; #x, which was never created, changes nothing.
            locals = SqlCompletionAnalyzer.CollectSessionLocalObjects(script + "DROP TABLE IF EXISTS #x, #a;", 0, Snapshot(), -1);
            Assert.Equal(new[] { "#b" }, Names(Candidates(At("SELECT * FROM #|", locals)), CompletionItemKind.Table).Where(n => n.StartsWith("#")));
        }

        [Fact]
        public void FilterRanksExactOverPrefixOverFuzzyAndDropsWeakAutomaticMatches()
        {
            using (new DataFolder())
            {
                CompletionItem Item(string text) => new CompletionItem { DisplayText = text, Kind = CompletionItemKind.Table };
                // Scores fall by kind of match: 60 when the name after the schema equals the
                // prefix ignoring case, 40 for a prefix (an opening bracket and case are ignored),
                // 30 for a later word such as Id in CustomerId, 25 for initials, 10 for a
                // substring, and 5 for letters in order.
                Assert.Equal(60, SqlCompletionAnalyzer.MatchItem(Item("dbo.Orders"), "orders", false));
                Assert.Equal(40, SqlCompletionAnalyzer.MatchItem(Item("Order Items"), "[Order I", false));
                Assert.Equal(40, SqlCompletionAnalyzer.MatchItem(Item("@since"), "@Si", false));
                Assert.Equal(30, SqlCompletionAnalyzer.MatchItem(Item("CustomerId"), "id", false));
                Assert.Equal(25, SqlCompletionAnalyzer.MatchItem(Item("OrderItems"), "oi", false));
                Assert.Equal(10, SqlCompletionAnalyzer.MatchItem(Item("Orders"), "der", false));
                Assert.Equal(5, SqlCompletionAnalyzer.MatchItem(Item("Orders"), "ods", false));
                // The misspelt 'Odrers' scores 2 only when the third argument is true, and -1
                // otherwise. A null prefix scores 0.
                Assert.Equal(2, SqlCompletionAnalyzer.MatchItem(Item("Orders"), "Odrers", true));
                Assert.Equal(-1, SqlCompletionAnalyzer.MatchItem(Item("Orders"), "Odrers", false));
                Assert.Equal(0, SqlCompletionAnalyzer.MatchItem(Item("Orders"), null, false));

                var items = new[] { "Odrive", "OtherDate", "Border", "CustomerOrders", "Orders", "sales.Ord", "OpenRequests", "Customers" }
                    .Select(Item).ToList();
                // Filter orders by score: sales.Ord is exact, Orders a prefix, CustomerOrders a
                // word, Border a substring, OtherDate letters in order, and Odrive comes last.
                // OpenRequests and Customers drop out.
                Assert.Equal(new[] { "sales.Ord", "Orders", "CustomerOrders", "Border", "OtherDate", "Odrive" },
                    SqlLanguageService.Instance.Filter(items, "ord", true).Select(i => i.DisplayText));
                // Typing two letters without asking keeps initials (25) and better only.
                Assert.Equal(new[] { "Orders", "sales.Ord", "CustomerOrders", "OpenRequests" },
                    SqlCompletionAnalyzer.FilterCandidates(items, "or", false).Select(i => i.DisplayText));
                // With the flag true, FilterCandidates keeps all eight items, unlike Filter above.
                Assert.Equal(8, SqlCompletionAnalyzer.FilterCandidates(items, "or", true).Count);
            }
        }

        [Fact]
        public void RecordedUseLiftsAnItemAmongEqualMatches()
        {
            using (var data = new DataFolder())
            {
                // Sends recorded use to a file in the test folder. The finally block resets it
                // with null, so no other test sees this use.
                CompletionUsageStore.UseFileForTests(Path.Combine(data.Path, "usage.json"));
                try
                {
                    List<CompletionItem> items = Candidates(At("SELECT * FROM Ord|"));
                    // With nothing recorded yet, dbo.OrderItems comes ahead of dbo.Orders.
                    Assert.Equal("dbo.OrderItems", SqlCompletionAnalyzer.FilterCandidates(items, "Ord", false)[0].DisplayText);
                    CompletionItem orders = items.Single(i => i.DisplayText == "dbo.Orders");
                    // One use, recorded under the item's ScopeKey, is enough to move dbo.Orders to
                    // the front.
                    CompletionUsageStore.Record(orders.ScopeKey, orders);
                    Assert.Equal("dbo.Orders", SqlCompletionAnalyzer.FilterCandidates(items, "Ord", false)[0].DisplayText);
                    // Use is counted per database: another scope gains nothing.
                    foreach (CompletionItem item in items) item.ScopeKey = "srv|other";
                    Assert.Equal("dbo.OrderItems", SqlCompletionAnalyzer.FilterCandidates(items, "Ord", false)[0].DisplayText);
                }
                finally
                {
                    CompletionUsageStore.UseFileForTests(null);
                }
            }
        }

        [Fact]
        public void SignatureHelpAndHoverNotesComeFromTheBuiltInFunctions()
        {
            // Lookup ignores case. CONVERT has two signatures, and argument index 2 keeps only the
            // one with a third, style, argument. A user function such as dbo.fn_Tax has none.
            Assert.Equal(2, SqlLanguageService.Instance.SignatureHelp("convert", 0).Length);
            Assert.Equal(new[] { "CONVERT(data_type, expression, style)" }, SqlLanguageService.Instance.SignatureHelp("CONVERT", 2));
            Assert.Empty(SqlLanguageService.Instance.SignatureHelp("dbo.fn_Tax", 0));
            CompletionContext call = At("SELECT DATEADD(day, |");
            // After one comma in the call, ArgumentIndex is 1, and FunctionName comes back
            // upper-cased.
            Assert.Equal("1 DATEADD", call.ArgumentIndex + " " + call.FunctionName);
            Assert.True(SqlCompletionAnalyzer.HasUsageNotes("DateAdd"));
            Assert.False(SqlCompletionAnalyzer.HasUsageNotes("fn_Tax"));
            Assert.Null(SqlCompletionAnalyzer.FunctionDocumentation("fn_Tax"));
            string notes = SqlCompletionAnalyzer.FunctionDocumentation("dateadd");
            Assert.Contains("DATEADD(datepart, number, date)", notes);
            Assert.Contains("Adds number intervals", notes);
            // Functions newer than the database's compatibility level (130) are not offered.
            string[] functions = Names(Candidates(At("SELECT |")), CompletionItemKind.Function);
            Assert.Contains("STRING_SPLIT", functions);
            Assert.DoesNotContain("STRING_AGG", functions);
        }

        [Fact]
        public void SchemaChangesNameTheirObjectsOrAskForAFullReload()
        {
            // DDL names its objects: the ALTER gives dbo.Orders, the DROP list gives dbo.Old, and
            // the unqualified view stays v. #tmp is counted as ignored and the commented-out DROP
            // is skipped.
            SchemaChangeSet set = SchemaChangeAnalyzer.Analyze(
                "ALTER TABLE [dbo].[Orders] ADD Note nvarchar(10);\nCREATE VIEW v AS SELECT 1;\nDROP TABLE dbo.Old, #tmp;\n-- DROP TABLE dbo.Commented");
            Assert.False(set.RequiresFullReload);
            Assert.Equal(new[] { "dbo.Old", "dbo.Orders", "v" }, set.Objects.OrderBy(o => o));
            Assert.Equal(1, set.IgnoredTempTables);

            // Temp tables live outside the database's catalog.
            Assert.False(SchemaChangeAnalyzer.IsStructuralChange("CREATE TABLE #t (a int); DROP TABLE #t"));
            // An EXEC of a variable forces a full reload, even next to a plain CREATE TABLE that
            // could be named.
            Assert.True(SchemaChangeAnalyzer.Analyze("CREATE TABLE t2 (a int); EXEC (@sql)").RequiresFullReload);
            // CREATE SCHEMA and CREATE LOGIN also ask for a full reload.
            Assert.True(SchemaChangeAnalyzer.Analyze("CREATE SCHEMA s").RequiresFullReload);
            Assert.True(SchemaChangeAnalyzer.Analyze("CREATE LOGIN x WITH PASSWORD = 'p'").RequiresFullReload);
            // DDL inside a string literal is not a structural change.
            Assert.False(SchemaChangeAnalyzer.IsStructuralChange("SELECT 'DROP TABLE t'"));
            // Dynamic SQL hides its DDL in a string, so it always asks for a full reload.
            Assert.True(SchemaChangeAnalyzer.Analyze("DECLARE @s nvarchar(100) = N'CREATE TABLE t3 (a int)'; EXEC (@s)").RequiresFullReload);
            Assert.True(SchemaChangeAnalyzer.Analyze("EXEC sp_executesql N'DROP TABLE t4'").RequiresFullReload);
        }

        [Fact]
        public void CaretPositionResolverNamesTheSlotAtTheCaret()
        {
            // The '|' marks the caret and is removed before resolving.
            SqlCaretPosition Resolve(string sql) => SqlCaretPositionResolver.Resolve(sql.Replace("|", string.Empty), sql.IndexOf('|'));
            Assert.Equal(SqlCaretKind.Unknown, Resolve("|SELECT").Kind);
            Assert.Equal(SqlCaretKind.SelectList, Resolve("SELECT | FROM t").Kind);
            Assert.Equal(SqlCaretKind.DataSource, Resolve("SELECT * FROM |").Kind);
            // FROM runs straight into the caret, so an inserted name needs a separator in front of
            // it.
            Assert.True(Resolve("SELECT * FROM|").NeedsLeadingSeparator);
            Assert.Equal(SqlCaretKind.Join, Resolve("SELECT * FROM t JOIN |").Kind);
            SqlCaretPosition joined = Resolve("SELECT * FROM t JOIN u x |");
            Assert.Equal(SqlCaretKind.JoinSource, joined.Kind);
            // After a join source with its alias, ON is what comes next, and the alias counts as
            // written.
            Assert.True(joined.TakesOn && joined.AliasWritten);
            SqlCaretPosition member = Resolve("SELECT * FROM dbo.|");
            Assert.Equal(SqlCaretKind.Member, member.Kind);
            // A member after a schema such as dbo. names a data source, while one after the alias
            // x does not.
            Assert.True(member.IsDataSourceMember);
            member = Resolve("SELECT x.Na| FROM t x");
            Assert.Equal("x", member.Qualifier);
            Assert.Equal("Na", member.Prefix);
            Assert.False(member.IsDataSourceMember);
            Assert.Equal(SqlCaretKind.Predicate, Resolve("SELECT * FROM t WHERE a = 1 AND |").Kind);
            // The active column comes from the condition the caret is in, not from an earlier SET or ON.
            Assert.Null(Resolve("UPDATE t SET a = 1 WHERE |").ActiveColumn);
            Assert.Null(Resolve("SELECT * FROM t JOIN u ON t.a = u.a WHERE |").ActiveColumn);
            Assert.Equal(SqlCaretKind.GroupBy, Resolve("SELECT a FROM t GROUP BY |").Kind);
            Assert.Equal(SqlCaretKind.OrderBy, Resolve("SELECT a FROM t ORDER BY |").Kind);
            // A statement keyword after a blank line starts a statement, unless it goes on with the last one.
            Assert.Equal(SqlCaretKind.StatementStart, Resolve("SELECT 1\n\nSEL|").Kind);
            Assert.NotEqual(SqlCaretKind.StatementStart, Resolve("SELECT 1\nUNION ALL\n\nSEL|").Kind);
        }

        [Fact]
        public void NoListInCommentsStringsNumbersOrNewNames()
        {
            // Suppress is set inside an unclosed string (a doubled quote does not close it),
            // inside a line comment or an open block comment, right after a number, after AS where
            // a new name goes, and where a new variable is being declared.
            Assert.True(At("SELECT 'it''s |").Suppress);
            Assert.False(At("SELECT 'it''s'|").Suppress);
            Assert.True(At("SELECT 1 -- note |").Suppress);
            Assert.True(At("SELECT /* open |").Suppress);
            Assert.False(At("SELECT /* closed */ |").Suppress);
            Assert.True(At("SELECT 1|").Suppress);
            Assert.True(At("SELECT Total AS |").Suppress);
            Assert.True(At("DECLARE @a int, |").Suppress);
            // A suppressed context yields no candidates at all.
            Assert.Empty(Candidates(At("SELECT Total AS |")));
            // New names aside, the words before the caret pick data types and the INSERT column list.
            Assert.Equal(CompletionContextKind.DataType, At("DECLARE @a |").Kind);
            Assert.Equal(CompletionContextKind.DataType, At("SELECT CAST(Total AS |").Kind);
            // The INSERT target's columns come in ordinal order, including OrderId, which is
            // already written.
            CompletionContext columns = At("INSERT INTO dbo.Orders (OrderId, |");
            Assert.Equal(CompletionContextKind.ColumnList, columns.Kind);
            Assert.Equal(new[] { "OrderId", "CustomerId", "Total" }, Candidates(columns).Select(i => i.DisplayText));
        }

        [Fact]
        public void StatementWindowEndsAtSemicolonsGoAndAStatementAfterABlankLine()
        {
            const string text = "SELECT 1;\nSELECT a\nFROM t\n\nORDER BY a\n\nUPDATE t SET a = 1\nGO\nSELECT (1;2)";
            // The blank line before ORDER BY stays inside the statement, but UPDATE after a blank
            // line starts a new one. The caret at the start of FROM gives column 0.
            SqlStatementWindow window = SqlStatementWindow.Find(text, text.IndexOf("FROM"));
            Assert.Equal("SELECT a\n", window.BeforeCaret);
            Assert.Equal("FROM t\n\nORDER BY a", window.AfterCaret);
            Assert.Equal(0, window.CaretColumn);
            Assert.Equal(0, window.BatchStart);
            // A semicolon inside parentheses does not end the statement: AfterCaret keeps ';2)'.
            // The batch starts after GO.
            window = SqlStatementWindow.Find(text, text.IndexOf(";2"));
            Assert.Equal("SELECT (1", window.BeforeCaret);
            Assert.Equal(";2)", window.AfterCaret);
            Assert.Equal(text.IndexOf("SELECT (1"), window.BatchStart);
            // A word cut by the caret is part of the statement, even when it spells GO.
            window = SqlStatementWindow.Find(text, text.IndexOf("GO") + 1);
            Assert.Equal("UPDATE t SET a = 1\nG", window.BeforeCaret);
            Assert.Equal("O\nSELECT (1;2)", window.AfterCaret);

            // Comments and strings become spaces of the same length, with newlines kept, so
            // offsets and line breaks still match the source.
            const string sql = "a = 'x' -- c\n/* d\ne */ b";
            string masked = SqlTextContext.MaskCommentsAndStrings(sql);
            Assert.Equal("a =         \n    \n     b", masked);
        }

        [Fact]
        public void DebugReportOfACapturedContextFindsNoGaps()
        {
            using (new DataFolder())
            {
                // The checks depend on the context kind: a member context checks column coverage,
                // and a data source context checks variable and table source coverage. None of
                // them may report a gap.
                CompletionDebugReport report = Report(At("SELECT o.| FROM dbo.Orders o"));
                Assert.Equal(new[] { "candidate pipeline", "column coverage" }, report.Checks.Select(c => c.Label));
                Assert.All(report.Checks, c => Assert.False(c.HasGap, c.Label + ": " + c.Detail));
                Assert.Equal("dbo.Orders", report.Aliases.Single().Resolved.QualifiedName);

                var variables = new List<DeclaredVariableInfo> { new DeclaredVariableInfo { Name = "@recent", Type = "TABLE" } };
                report = Report(At("SELECT * FROM |", null, variables));
                Assert.Equal(new[] { "candidate pipeline", "variable coverage", "table source coverage" }, report.Checks.Select(c => c.Label));
                Assert.All(report.Checks, c => Assert.False(c.HasGap, c.Label + ": " + c.Detail));
                // The table variable @recent is listed first in FROM.
                Assert.Equal("@recent", report.Items[0].DisplayText);
            }
        }

        [Fact]
        public void DebugTextOfAReportWithoutStatementTextIsStillBuilt()
        {
            using (new DataFolder())
            {
                CompletionDebugReport report = Report(At("SELECT * FROM |"));
                // With StatementText null, both builders still produce text that contains the
                // statement taken from the context.
                report.StatementText = null;
                Assert.Contains("SELECT * FROM", CompletionDebugText.BuildPlainText(report));
                Assert.Contains("SELECT * FROM", CompletionDebugText.BuildAgentPrompt(report));
            }
        }

        [Fact]
        public void TheListOpensAtTheCaretRefiltersAsOneTypesAndCommitsWithTheCommitKey()
        {
            using (var data = new DataFolder())
            {
                CompletionUsageStore.UseFileForTests(Path.Combine(data.Path, "usage.json"));
                try
                {
                    var metadata = new MetadataSnapshot { Scope = "srv|shop" };
                    metadata.Objects.Add(Table("dbo", "Invoices", CompletionItemKind.Table, "InvoiceId"));
                    metadata.Objects.Add(Table("dbo", "Inventory", CompletionItemKind.Table, "ItemId"));
                    // Caret 17 is the end of 'SELECT * FROM Inv'.
                    var host = new StringEditorHost("SELECT * FROM Inv") { Caret = 17 };
                    var session = new CompletionSession(host);
                    // Opened with its first argument false, the list holds both tables that match
                    // 'Inv'.
                    Assert.True(session.Open(false, null, metadata));
                    Assert.Equal(new[] { "dbo.Inventory", "dbo.Invoices" }, session.Items.Select(i => i.DisplayText));
                    host.Text += "o";
                    host.Caret++;
                    // The host text changes first; while the list is open, typing 'o' returns
                    // false and the list is refiltered to 'Invo', which puts dbo.Invoices first.
                    Assert.False(session.AfterTyped('o'));
                    Assert.Equal("dbo.Invoices", session.Items[0].DisplayText);
                    // The default commit key replaces 'Invo' with the item and its alias, closes
                    // the list and records one use, which the store reports as 'x1'.
                    Assert.True(session.HandleKey(new SettingsManager.SqlCompletionSettings().completionCommitKey));
                    Assert.Equal("SELECT * FROM dbo.Invoices i", host.Text);
                    Assert.False(session.IsOpen);
                    Assert.Equal("dbo.Invoices  x1", CompletionUsageStore.Snapshot().Single().Summary);
                }
                finally
                {
                    CompletionUsageStore.UseFileForTests(null);
                }
            }
        }

        [Fact]
        public void EscapeClosesTheListAndNoListOpensWhereTheContextIsSuppressed()
        {
            using (new DataFolder())
            {
                var host = new StringEditorHost("SELECT * FROM Ord") { Caret = 17 };
                var session = new CompletionSession(host);
                Assert.True(session.Open(true, null, Snapshot()));
                Assert.True(session.HandleKey("Escape"));
                Assert.False(session.IsOpen);
                // Closed, the key goes on to the editor; a letter or a dot asks for a list, a space does not.
                Assert.False(session.HandleKey("Escape"));
                Assert.True(session.AfterTyped('.'));
                Assert.False(session.AfterTyped(' '));
                host.Text = "SELECT 'Ord";
                host.Caret = 11;
                // Inside an unclosed string, Open fails and the list stays closed.
                Assert.False(session.Open(true, null, Snapshot()));
                Assert.False(session.IsOpen);
            }
        }

        [Fact]
        public void PopupTakesTheSideOfTheCaretWithMoreRoomInsideTheWorkArea()
        {
            var screen = new Rectangle(0, 0, 1000, 800);
            var size = new Size(400, 300);
            var minimum = new Size(CompletionPopupPlacement.MinimumUsableWidth, CompletionPopupPlacement.MinimumUsableHeight);
            // Below the caret line and a gap.
            Assert.Equal(new Rectangle(100, 322, 400, 300), Bounds(CompletionPopupPlacement.Resolve(screen, size, minimum, new Point(100, 300), 18)));
            // Above near the bottom, pulled left to stay on screen.
            Assert.Equal(new Rectangle(600, 396, 400, 300), Bounds(CompletionPopupPlacement.Resolve(screen, size, minimum, new Point(900, 700), 18)));
            // Cut to the room there is.
            Assert.Equal(new Rectangle(0, 122, 400, 178), Bounds(CompletionPopupPlacement.Resolve(new Rectangle(0, 0, 1000, 300), size, minimum, new Point(0, 100), 18)));
        }

        private static Rectangle Bounds(CompletionPopupLayout layout) => new Rectangle(layout.Location, layout.Size);

        /// <summary>
        /// Builds a manual debug report from the test snapshot with null settings, filtering with
        /// the flag set to true, which keeps every candidate in the FilterCandidates test above.
        /// </summary>
        private static CompletionDebugReport Report(CompletionContext context)
        {
            MetadataSnapshot metadata = Snapshot();
            List<CompletionItem> candidates = SqlCompletionAnalyzer.BuildCandidates(context, metadata, null);
            List<CompletionItem> visible = SqlCompletionAnalyzer.FilterCandidates(candidates, context.Prefix, true);
            return CompletionDebugReport.Create(CompletionDebugOrigin.Manual, context, candidates, visible, metadata,
                "test", 0, 0, 0, 0, 0, 0, 0, "srv", true);
        }
    }
}
