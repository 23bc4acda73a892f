/*
 * Runs SQL through AnalysisEngine.Analyze under different AnalysisSettings to see which rules are
 * enabled, disabled or re-ranked. The resulting diagnostics are then either turned into a compact
 * string or handed to QuickFixService, which builds an edit and applies it. Further tests cover
 * cancellation, finding a fixable diagnostic at the caret, running rules one by one against a bare
 * RuleContext, and the settings signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSSQLTool.Analysis;
using MSSQLTool.Editor;
using MSSQLTool.Model;
using Xunit;

namespace MSSQLTool.Tests
{
    public class AnalysisTests
    {
        /// <summary>
        /// Writes each diagnostic as 'ruleId Severity covered-text' and joins them with ' | ', so a
        /// single string compare checks order, severity and span together. The third argument is -1
        /// in every call in this file.
        /// </summary>
        private static string Findings(string sql, AnalysisSettings settings)
        {
            return string.Join(" | ", new AnalysisEngine().Analyze(sql, settings, -1)
                .Select(d => d.RuleId + " " + d.Severity + " " + sql.Substring(d.Start, d.Length)));
        }

        [Fact]
        public void EngineReportsEachCategoryInTextOrderWithSeverities()
        {
            // Three statements give five findings under default settings: missing-schema-prefix
            // covers only 'Orders', equals-null spans '= NULL', and the DELETE and EXEC findings
            // cover just their keyword.
            string sql = "SELECT * FROM Orders o WHERE o.CustomerId = NULL;\nDELETE FROM dbo.Orders;\nEXEC('SELECT 1 ' + @name);";

            Assert.Equal(
                "select-star Info * | missing-schema-prefix Info Orders | equals-null Warning = NULL | " +
                "delete-without-where Error DELETE | dynamic-sql-concatenation Warning EXEC",
                Findings(sql, new AnalysisSettings()));
        }

        [Fact]
        public void SettingsTurnRulesOffOnAndOverrideSeverities()
        {
            var settings = new AnalysisSettings();
            settings.ruleSeverity["select-star"] = "off";
            settings.ruleSeverity["missing-schema-prefix"] = "off";
            settings.ruleSeverity["equals-null"] = "error";
            settings.ruleSeverity["count-one"] = "info";
            // With select-star and missing-schema-prefix off, the subquery's * and the unprefixed
            // t and u report nothing. count-one appears only because a severity was set for it.
            string sql = "SELECT COUNT(1) FROM t WHERE a = NULL AND b = (SELECT * FROM u)";

            Assert.Equal("count-one Info COUNT(1) | equals-null Error = NULL", Findings(sql, settings));
            // With enabled false, no rule reports anything, whatever the per-rule severities say.
            Assert.Equal(string.Empty, Findings(sql, new AnalysisSettings { enabled = false }));
            Assert.DoesNotContain(RuleCatalog.Enabled(null), rule => rule.Id == "count-one");
            Assert.Equal(AnalysisSeverity.Warning, RuleCatalog.SeverityOf(RuleCatalog.Find("equals-null"), null));
            // Severity strings are matched as written: ' off ' with its spaces is not 'off', so
            // equals-null stays enabled.
            settings.ruleSeverity["equals-null"] = " off ";
            Assert.Contains(RuleCatalog.Enabled(settings), rule => rule.Id == "equals-null");
        }

        [Fact]
        public void AnalysisHonoursCancellation()
        {
            var cancelled = new System.Threading.CancellationTokenSource();
            cancelled.Cancel();
            // The token is cancelled before the call, so even a one-token script must end in
            // OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => new AnalysisEngine().Analyze("SELECT 1", new AnalysisSettings(), -1, cancelled.Token));
        }

        [Theory]
        [InlineData("SELECT a FROM dbo.t WHERE b = NULL", "equals-null", "SELECT a FROM dbo.t WHERE b IS NULL")]
        [InlineData("SELECT a FROM dbo.t WHERE b != NULL", "equals-null", "SELECT a FROM dbo.t WHERE b IS NOT NULL")]
        [InlineData("SELECT COUNT( 1 ) FROM dbo.t", "count-one", "SELECT COUNT(*) FROM dbo.t")]
        [InlineData("SELECT a FROM dbo.t HAVING a > 1", "having-without-group-by", "SELECT a FROM dbo.t WHERE a > 1")]
        [InlineData("SELECT 1 FROM dbo.a WHERE EXISTS (SELECT DISTINCT id FROM dbo.b)", "redundant-distinct-in-exists", "SELECT 1 FROM dbo.a WHERE EXISTS (SELECT id FROM dbo.b)")]
        [InlineData("SELECT Name n FROM dbo.t", "missing-as-alias", "SELECT Name AS n FROM dbo.t")]
        [InlineData("SELECT a FROM t", "missing-schema-prefix", "SELECT a FROM dbo.t")]
        [InlineData("MERGE dbo.t USING dbo.s ON t.id = s.id WHEN MATCHED THEN DELETE  \n", "merge-without-terminator", "MERGE dbo.t USING dbo.s ON t.id = s.id WHEN MATCHED THEN DELETE;  \n")]
        [InlineData("CREATE TABLE #t (id int)\n", "temp-table-not-dropped", "CREATE TABLE #t (id int)\nDROP TABLE IF EXISTS #t;\n")]
        public void QuickFixEditRemovesTheFinding(string sql, string ruleId, string expected)
        {
            var settings = new AnalysisSettings();
            // Setting the rule to warning also turns on opt-in rules such as count-one, so Single
            // finds exactly one diagnostic from the rule under test.
            settings.ruleSeverity[ruleId] = "warning";
            AnalysisDiagnostic diagnostic = new AnalysisEngine().Analyze(sql, settings, -1).Single(d => d.RuleId == ruleId);

            Assert.True(QuickFixService.TryBuildEdit(sql, diagnostic, out int start, out int length, out string replacement));
            // Splices the replacement over the range from start to start + length of the original
            // text.
            string fixedText = sql.Substring(0, start) + replacement + sql.Substring(start + length);

            // Replacements may contain Environment.NewLine; normalising it lets the expected text
            // use '\n' on any platform.
            Assert.Equal(expected, fixedText.Replace(Environment.NewLine, "\n"));
            // Analysing the fixed text again proves the edit removes the finding, rather than only
            // changing the text.
            Assert.DoesNotContain(new AnalysisEngine().Analyze(fixedText, settings, -1), d => d.RuleId == ruleId);
        }

        [Fact]
        public void FixAtCaretPicksTheFixableFindingUnderTheCaretAndAppliesItThroughTheHost()
        {
            string sql = "SELECT *\r\nFROM dbo.t\r\nWHERE a = NULL";
            var settings = new AnalysisSettings();

            // The caret at FROM is on no finding. Offset 7 is the '*' of 'SELECT *'.
            Assert.Null(QuickFixService.FindFixableAtCaret(sql, sql.IndexOf("FROM", StringComparison.Ordinal), settings));
            AnalysisDiagnostic star = QuickFixService.FindFixableAtCaret(sql, 7, settings);
            Assert.Equal("select-star", star.RuleId);
            // select-star is returned at the caret, yet TryBuildEdit builds no edit for it.
            Assert.False(QuickFixService.TryBuildEdit(sql, star, out _, out _, out _));

            // A caret at the very end of the text still lands on the trailing '= NULL' finding,
            // and TryApply writes the edit into the host.
            AnalysisDiagnostic equalsNull = QuickFixService.FindFixableAtCaret(sql, sql.Length, settings);
            var host = new StringEditorHost(sql);
            Assert.True(QuickFixService.TryApply(host, sql, equalsNull));
            Assert.Equal("SELECT *\r\nFROM dbo.t\r\nWHERE a IS NULL", host.Text);
            Assert.False(QuickFixService.CanFix(new AnalysisDiagnostic { RuleId = "nolock-hint" }));
        }

        [Theory]
        [InlineData("SELECT ROW_NUMBER() OVER (PARTITION BY a ORDER BY b) AS rn FROM dbo.t")]
        [InlineData("SELECT STRING_AGG(a, ',') WITHIN GROUP (ORDER BY a) AS s FROM dbo.t")]
        public void OrderByOfAWindowOrAggregateIsNotMeaningless(string sql)
        {
            Assert.DoesNotContain("meaningless-order-by", Findings(sql, new AnalysisSettings()));
        }

        [Fact]
        public void SelectIntoTempTableDroppedLaterIsNotReported()
        {
            var settings = new AnalysisSettings();
            // A DROP TABLE later in the text counts, so only the version without it reports #t, at
            // Info.
            Assert.DoesNotContain("temp-table-not-dropped", Findings("SELECT a INTO #t FROM dbo.o\nDROP TABLE #t", settings));
            Assert.Contains("temp-table-not-dropped Info #t", Findings("SELECT a INTO #t FROM dbo.o", settings));
        }

        [Fact]
        public void SelectIntoRulesWithoutAStatementScanTheWholeText()
        {
            string sql = "SELECT a INTO #t FROM dbo.o";
            SqlDocumentModel model = SqlDocumentModel.Get(sql);
            // No statement is set on the context, so each rule run by id scans the whole text and
            // adds to context.Diagnostics in the order the rules were run.
            var context = new RuleContext { Text = model.Text, Tokens = model.Tokens, Model = model };
            AnalysisRules.Run("select-into", context);
            AnalysisRules.Run("temp-table-not-dropped", context);

            Assert.Equal("select-into INTO | temp-table-not-dropped #t",
                string.Join(" | ", context.Diagnostics.Select(d => d.RuleId + " " + sql.Substring(d.Start, d.Length))));
        }

        [Fact]
        public void SignatureChangesWithHover()
        {
            // Changing showHover alone must change Signature.
            Assert.NotEqual(new AnalysisSettings { showHover = true }.Signature(), new AnalysisSettings { showHover = false }.Signature());
        }
    }
}
