/*
 * Tests the SQL text model over plain strings: token kinds, parenthesis pairing, statement and GO
 * batch splitting, predicate states, multi-part names and statement targets. The rename and
 * qualify services return plans whose Changes are applied to the text by SqlRenameService.Apply.
 * Kinds renders tokens as "Kind:Text" for comparison, and none of the expected strings contain
 * whitespace tokens.
 */
using System.Linq;
using MSSQLTool.Editor;
using MSSQLTool.Model;
using Xunit;

namespace MSSQLTool.Tests
{
    public class SqlModelTests
    {
        private static string Kinds(string sql)
        {
            return string.Join(" ", SqlTokenizer.Tokenize(sql).Select(t => t.Kind + ":" + t.Text));
        }

        [Fact]
        public void TokenizerSortsTextIntoKinds()
        {
            // APPLY comes out as an identifier, not a keyword. A nested block comment stays one
            // token, ]] inside brackets does not close the name, and --x ends at the newline.
            Assert.Equal("Keyword:SELECT Identifier:@v Operator:>= Number:1.5e-3 Operator:+ Number:0x1F Punctuation:, "
                + "String:N'it''s' Identifier:[a]]b] Punctuation:. Identifier:\"q\" Keyword:FROM Identifier:#t "
                + "Identifier:APPLY Comment:--x Comment:/* a /* b */ c */ Identifier:y Operator:<> Identifier:z Punctuation:;",
                Kinds("SELECT @v>=1.5e-3+0x1F, N'it''s' [a]]b].\"q\" FROM #t APPLY--x\n/* a /* b */ c */y<>z;"));
            var tokens = SqlTokenizer.Tokenize("x [a]]b]");
            // Unquote strips the brackets and turns ]] back into ], so "[a]]b]" becomes "a]b".
            // Unquoted text is returned unchanged.
            Assert.Equal("a]b", SqlTokenizer.Unquote(tokens[1]));
            Assert.Equal("x", SqlTokenizer.Unquote("x"));
        }

        [Fact]
        public void TokenizerRunsUnterminatedTokensToTheEnd()
        {
            // An unterminated string or comment runs to the end of the text. In "[a]]" the ]] is
            // an escape, so the bracket never closes.
            Assert.Equal("Keyword:SELECT String:'ab''c", Kinds("SELECT 'ab''c"));
            Assert.Equal("Identifier:a Comment:/* x /* y */ z", Kinds("a /* x /* y */ z"));
            Assert.Equal("Identifier:[a]]", Kinds("[a]]"));
        }

        [Fact]
        public void BracketMatcherPairsParenthesesOutsideStringsAndComments()
        {
            // Offsets: the outer "(" is at 1 and its ")" at 19. The ")" at 8 sits in a string and
            // the "(" at 14 sits in a comment, so both are skipped. The inner pair is 2 and 4, the
            // last pair is 20 and 22, and offset 8 lies inside the string, so nothing is found
            // there.
            const string sql = "f((a), ')' /* ( */ )(b)";
            SqlBracketPair pair;
            Assert.True(SqlBracketMatcher.TryFind(sql, 1, out pair));
            Assert.Equal(1, pair.OpenStart);
            Assert.Equal(19, pair.CloseStart);
            // Just after the close; between ")(" the open one wins.
            Assert.True(SqlBracketMatcher.TryFind(sql, 5, out pair));
            Assert.Equal(2, pair.OpenStart);
            Assert.True(SqlBracketMatcher.TryFind(sql, 20, out pair));
            Assert.Equal(20, pair.OpenStart);
            Assert.Equal(22, pair.CloseStart);
            Assert.False(SqlBracketMatcher.TryFind("((a)", 0, out pair));
            Assert.False(SqlBracketMatcher.TryFind(sql, 8, out pair));
        }

        [Fact]
        public void DocumentModelSplitsStatementsAndGoBatches()
        {
            // The ";" inside parentheses does not split a statement. A GO alone on its line splits
            // batches, even in lower case and indented, while "-- GO" and "go" inside a statement
            // do not. This gives batch indexes 0, 0, 1 and 2.
            const string sql = "SELECT 1; SELECT (2;3)\nGO\nSELECT 4 -- GO\n  go\nSELECT go FROM t";
            var model = SqlDocumentModel.Create(sql);
            var statements = model.Statements.Statements;
            Assert.Equal(new[] { "SELECT 1;", "SELECT (2;3)", "SELECT 4 -- GO", "SELECT go FROM t" },
                statements.Select(s => sql.Substring(s.Start, s.Length)));
            Assert.Equal(new[] { 0, 0, 1, 2 }, statements.Select(s => s.BatchIndex));
            Assert.True(statements[0].Terminated);
            Assert.False(statements[1].Terminated);
            Assert.Equal(3, model.Statements.BatchStarts.Count);
            // Offset 12 falls in "SELECT (2;3)". Its batch starts at 0 and ends where that
            // statement ends, before the GO line.
            var batch = model.Statements.InBatch(12);
            Assert.Equal(0, batch.Start);
            Assert.Equal(statements[1].End, batch.End);
            Assert.Same(statements[2], model.StatementAt(sql.IndexOf("SELECT 4")));
        }

        [Fact]
        public void RenameChangesAnAliasOnlyInItsStatement()
        {
            const string sql = "SELECT o.id FROM dbo.Orders o WHERE o.id = 1;\nSELECT o.x FROM Other o;";
            // The caret sits on the alias o of dbo.Orders. The second statement's own alias o is
            // left alone.
            var plan = SqlRenameService.Build(sql, sql.IndexOf(" o ") + 1, "ord", false);
            Assert.True(plan.Success, plan.Error);
            Assert.Equal("SELECT ord.id FROM dbo.Orders ord WHERE ord.id = 1;\nSELECT o.x FROM Other o;",
                SqlRenameService.Apply(sql, plan.Changes));
        }

        [Fact]
        public void RenameKeepsEachOccurrencesQuoting()
        {
            const string sql = "SELECT [Orders].id, \"Orders\".x FROM Orders";
            // Each occurrence keeps its own quoting, and the bare one gets brackets because the
            // new name has a space. Below, the keyword "Order" is bracketed for the same reason.
            var plan = SqlRenameService.Build(sql, sql.Length, "Order Lines", true);
            Assert.True(plan.Success, plan.Error);
            Assert.Equal("SELECT [Order Lines].id, \"Order Lines\".x FROM [Order Lines]", SqlRenameService.Apply(sql, plan.Changes));
            plan = SqlRenameService.Build("SELECT a FROM t", 7, "Order", false);
            Assert.Equal("SELECT [Order] FROM t", SqlRenameService.Apply("SELECT a FROM t", plan.Changes));
        }

        [Fact]
        public void RenameVariableCoversItsBatchButNotExecLabels()
        {
            const string sql = "DECLARE @n int = 1;\nEXEC dbo.p @n = @n;\nGO\nSELECT @n;";
            // The first "@n;" is the argument value in the EXEC line. The rename covers the
            // DECLARE and that value, but not the parameter label before "=" or the @n after GO.
            var plan = SqlRenameService.Build(sql, sql.IndexOf("@n;"), "@count", false);
            Assert.True(plan.Success, plan.Error);
            Assert.Equal("DECLARE @count int = 1;\nEXEC dbo.p @n = @count;\nGO\nSELECT @n;", SqlRenameService.Apply(sql, plan.Changes));
        }

        [Fact]
        public void RenameRefusesKeywordsAndNamesAlreadyInUse()
        {
            const string sql = "SELECT a, b FROM t";
            // Offset 2 lies in SELECT, a keyword, so the rename is refused. At offset 7, "B"
            // clashes with b regardless of case.
            Assert.False(SqlRenameService.Build(sql, 2, "x", false).Success);
            var taken = SqlRenameService.Build(sql, 7, "B", false);
            Assert.False(taken.Success);
            Assert.Contains("already used", taken.Error);
        }

        [Fact]
        public void QualifyAddsTheSchemaToUnqualifiedTablesOnly()
        {
            // The bracketed schema is written as sales. The CTE c, #t, @tv, the already-qualified
            // [dbo].Items and fn(1) are skipped, leaving Orders, Stock and Log, so Count is 3. A
            // text with nothing to qualify fails.
            const string sql = "WITH c AS (SELECT 1 a) SELECT * FROM Orders o, #t, @tv JOIN c ON 1=1 JOIN [dbo].Items i ON 1=1;\n"
                + "UPDATE Stock SET x = 1;\nINSERT INTO Log (a) SELECT a FROM fn(1);";
            var plan = SqlQualifyService.Build(sql, "[sales]");
            Assert.True(plan.Success, plan.Error);
            Assert.Equal(3, plan.Count);
            Assert.Equal("WITH c AS (SELECT 1 a) SELECT * FROM sales.Orders o, #t, @tv JOIN c ON 1=1 JOIN [dbo].Items i ON 1=1;\n"
                + "UPDATE sales.Stock SET x = 1;\nINSERT INTO sales.Log (a) SELECT a FROM fn(1);", SqlRenameService.Apply(sql, plan.Changes));
            Assert.False(SqlQualifyService.Build("SELECT * FROM #t", "dbo").Success);
        }

        [Fact]
        public void TargetScannerFindsTheStatementsTarget()
        {
            SqlTargetReference target = SqlTargetScanner.Find("INSERT INTO [dbo].[Log] (a) VALUES (1)", 0, 40);
            Assert.Equal(SqlTargetKind.Insert, target.Kind);
            Assert.Equal("dbo.Log", target.Name);
            // Start and Length cover the bracketed text "[dbo].[Log]", while Name is unquoted.
            Assert.Equal(12, target.Start);
            Assert.Equal(11, target.Length);
            const string sql = "CREATE VIEW v AS SELECT 1; CREATE INDEX IX ON dbo.t (a); EXEC @rc = dbo.p; UPDATE TOP (5) s SET a = 1";
            target = SqlTargetScanner.Find(sql, 0, sql.Length);
            // Over the whole text, the result is the index statement, not the view. Its name is
            // the table dbo.t, not the index IX.
            Assert.Equal(SqlTargetKind.Index, target.Kind);
            Assert.Equal("dbo.t", target.Name);
            target = SqlTargetScanner.Find(sql, sql.IndexOf("EXEC"), 20);
            // The return-variable assignment "@rc =" is passed over to reach the procedure. Below,
            // the TOP (5) clause is passed over as well.
            Assert.Equal("dbo.p", target.Name);
            target = SqlTargetScanner.Find(sql, sql.IndexOf("UPDATE"), 40);
            Assert.Equal(SqlTargetKind.Update, target.Kind);
            Assert.Equal("s", target.Name);
            Assert.Null(SqlTargetScanner.Find("DELETE t FROM t", 0, 15));
        }

        [Fact]
        public void PredicateClassifierTellsWhatComesNext()
        {
            const string from = "SELECT * FROM t WHERE ";
            // Without a WHERE the state is Unknown. After BETWEEN, the AND belongs to the range,
            // so "BETWEEN 1 AND 2" waits for a logical operator, while "AND f(b)" after a
            // comparison is a logical AND followed by a new operand.
            Assert.Equal(SqlPredicateState.Unknown, SqlPredicateStateClassifier.Classify("SELECT a FROM t"));
            Assert.Equal(SqlPredicateState.OperatorExpected, SqlPredicateStateClassifier.Classify(from + "a.b"));
            Assert.Equal(SqlPredicateState.OperandExpected, SqlPredicateStateClassifier.Classify(from + "a >="));
            Assert.Equal(SqlPredicateState.LogicalExpected, SqlPredicateStateClassifier.Classify(from + "a = 'x' /* c */"));
            Assert.Equal(SqlPredicateState.BetweenLowerBound, SqlPredicateStateClassifier.Classify(from + "a BETWEEN 1"));
            Assert.Equal(SqlPredicateState.LogicalExpected, SqlPredicateStateClassifier.Classify(from + "a BETWEEN 1 AND 2"));
            Assert.Equal(SqlPredicateState.BetweenLowerBound, SqlPredicateStateClassifier.Classify(from + "a BETWEEN f(b)"));
            Assert.Equal(SqlPredicateState.LogicalExpected, SqlPredicateStateClassifier.Classify(from + "a BETWEEN (1) AND 2"));
            Assert.Equal(SqlPredicateState.OperatorExpected, SqlPredicateStateClassifier.Classify(from + "a = 1 AND f(b)"));
            Assert.Equal(SqlPredicateState.LogicalExpected, SqlPredicateStateClassifier.Classify(from + "a IN (1, 2)"));
            int depth;
            // The closed EXISTS subquery leaves depth 0, and its inner WHERE does not count.
            // "f(b," leaves one parenthesis open, so depth is 1.
            Assert.Equal(SqlPredicateState.LogicalExpected,
                SqlPredicateStateClassifier.Classify(from + "EXISTS (SELECT 1 FROM x WHERE y = 1)", out depth));
            Assert.Equal(0, depth);
            Assert.Equal(SqlPredicateState.OperandExpected, SqlPredicateStateClassifier.Classify(from + "a = f(b,", out depth));
            Assert.Equal(1, depth);
        }

        [Fact]
        public void ObjectNameFinderReadsMultiPartNames()
        {
            const string line = "SELECT * FROM srv.db.dbo.[My Table] t WHERE @v = 1";
            SqlObjectName name;
            // Start 14 is the s of srv, just after "SELECT * FROM ". Text keeps the brackets, and
            // Clean drops them.
            Assert.True(SqlObjectNameFinder.TryFind(line, line.IndexOf("My"), out name));
            Assert.Equal("My Table", name.Name);
            Assert.Equal("dbo", name.Schema);
            Assert.Equal("db", name.Database);
            Assert.Equal("srv", name.Server);
            Assert.Equal("srv.db.dbo", name.Qualifier);
            Assert.Equal("srv.db.dbo.[My Table]", name.Text);
            Assert.Equal(14, name.Start);
            Assert.True(SqlObjectNameFinder.TryFind(line, line.IndexOf("srv"), out name));
            Assert.Equal("srv.db.dbo.My Table", name.Clean);
            // A variable, a keyword and a five-part name all give no object name.
            Assert.False(SqlObjectNameFinder.TryFind(line, line.IndexOf("@v") + 1, out name));
            Assert.False(SqlObjectNameFinder.TryFind(line, 2, out name));
            Assert.False(SqlObjectNameFinder.TryFind("a.b.c.d.e", 0, out name));
        }
    }
}
