using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MSSQLTool.Editor;
using MSSQLTool.Model;

namespace MSSQLTool.Analysis
{
    /// <summary>
    /// Fixes for the rules whose finding has one plain textual remedy, the one the rule's own
    /// description names. select-star counts as fixable, but its column expansion needs the
    /// database's metadata and is run by QuickFixActions, so TryBuildEdit declines it.
    /// </summary>
    internal static class QuickFixService
    {
        private static readonly HashSet<string> FixableRules = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "select-star",
            "equals-null",
            "merge-without-terminator",
            "missing-schema-prefix",
            "temp-table-not-dropped",
            "count-one",
            "missing-as-alias",
            "redundant-distinct-in-exists",
            "having-without-group-by"
        };

        private static readonly Regex CountOneArgument = new Regex(@"\(\s*1\s*\)$", RegexOptions.CultureInvariant);

        public static bool CanFix(AnalysisDiagnostic diagnostic)
        {
            return diagnostic != null && diagnostic.RuleId != null && FixableRules.Contains(diagnostic.RuleId);
        }

        /// <summary>
        /// The fixable finding whose span holds the caret (its end included); the narrowest wins.
        /// Null when there is none.
        /// </summary>
        public static AnalysisDiagnostic FindFixableAtCaret(string text, int caretOffset, AnalysisSettings settings)
        {
            if (string.IsNullOrEmpty(text) || caretOffset < 0) return null;
            return new AnalysisEngine().Analyze(text, settings, caretOffset)
                .Where(d => CanFix(d) && caretOffset >= d.Start && caretOffset <= d.End)
                .OrderBy(d => d.Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// The edit that fixes the finding: replace length characters at start by replacement.
        /// A length of 0 is an insertion.
        /// </summary>
        public static bool TryBuildEdit(string text, AnalysisDiagnostic diagnostic, out int start, out int length, out string replacement)
        {
            start = 0;
            length = 0;
            replacement = null;
            if (!CanFix(diagnostic) || text == null || diagnostic.Start < 0 || diagnostic.End > text.Length) return false;

            string span = text.Substring(diagnostic.Start, diagnostic.Length);
            start = diagnostic.Start;
            length = diagnostic.Length;
            switch (diagnostic.RuleId.ToLowerInvariant())
            {
                case "equals-null":
                    // The span runs from the operator through NULL.
                    replacement = span.StartsWith("=", StringComparison.Ordinal) ? "IS NULL" : "IS NOT NULL";
                    return true;
                case "count-one":
                    if (!CountOneArgument.IsMatch(span)) return false;
                    replacement = CountOneArgument.Replace(span, "(*)");
                    return true;
                case "having-without-group-by":
                    replacement = "WHERE";
                    return true;
                case "redundant-distinct-in-exists":
                    // The blanks after DISTINCT go with it.
                    while (start + length < text.Length && (text[start + length] == ' ' || text[start + length] == '\t')) length++;
                    replacement = string.Empty;
                    return true;
                case "missing-as-alias":
                    // The span is the expression; AS goes between it and its alias.
                    start = diagnostic.End;
                    length = 0;
                    replacement = " AS";
                    return true;
                case "missing-schema-prefix":
                    length = 0;
                    replacement = "dbo.";
                    return true;
                case "merge-without-terminator":
                    SqlDocumentModel model = SqlDocumentModel.Get(text);
                    SqlStatementRange statement = model.StatementAt(diagnostic.Start);
                    if (statement == null || statement.LastToken < 0 || statement.LastToken >= model.Tokens.Count) return false;
                    start = model.Tokens[statement.LastToken].End;
                    length = 0;
                    replacement = ";";
                    return true;
                case "temp-table-not-dropped":
                    start = text.Length;
                    length = 0;
                    replacement = (text.EndsWith("\n", StringComparison.Ordinal) ? string.Empty : Environment.NewLine) + "DROP TABLE IF EXISTS " + span + ";" + Environment.NewLine;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Applies the fix through the editor as one edit. text is the snapshot the finding was
        /// computed on.
        /// </summary>
        public static bool TryApply(IEditorHost host, string text, AnalysisDiagnostic diagnostic)
        {
            if (host == null || !TryBuildEdit(text, diagnostic, out int start, out int length, out string replacement)) return false;
            TextPositions.ToLineColumn(text, start, out int startLine, out int startColumn);
            TextPositions.ToLineColumn(text, start + length, out int endLine, out int endColumn);
            return host.TryReplace(startLine, startColumn, endLine, endColumn, replacement, LocalizationManager.T("Fix") + ": " + AnalysisResultsBroker.RuleTitle(diagnostic.RuleId));
        }
    }
}
