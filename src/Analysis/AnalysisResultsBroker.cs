/*
 * Holds the latest analysis outcome in process-wide static state and notifies listeners when it
 * changes. Publish swaps the document key, text, diagnostics and settings together and then raises
 * Changed. Readers take those properties and turn rule ids into display text through RuleCatalog.
 */
using System;
using System.Collections.Generic;

namespace MSSQLTool.Analysis
{
    internal static class AnalysisResultsBroker
    {
        private static readonly object Gate = new object();

        public static string DocumentKey { get; private set; } = string.Empty;
        public static string DocumentText { get; private set; } = string.Empty;
        public static List<AnalysisDiagnostic> Results { get; private set; } = new List<AnalysisDiagnostic>();
        public static AnalysisSettings LastSettings { get; private set; } = new AnalysisSettings();

        public static event EventHandler Changed;

        public static void Publish(string documentKey, string text,
            List<AnalysisDiagnostic> results, AnalysisSettings settings)
        {
            // Null arguments become empty values, so the properties are never null. The lock
            // groups the four assignments against other Publish calls. The results list is stored
            // as given, not copied.
            lock (Gate)
            {
                DocumentKey = documentKey ?? string.Empty;
                DocumentText = text ?? string.Empty;
                Results = results ?? new List<AnalysisDiagnostic>();
                LastSettings = settings ?? new AnalysisSettings();
            }

            // Raised after the lock is released, so handlers do not run while holding Gate. The
            // sender is null because the broker is static.
            Changed?.Invoke(null, EventArgs.Empty);
        }

        public static string RuleTitle(string ruleId)
        {
            var rule = RuleCatalog.Find(ruleId);
            // An id unknown to the catalog is shown as its own title rather than failing.
            return rule != null ? rule.Title : ruleId;
        }

        public static string RuleDescription(string ruleId)
        {
            var rule = RuleCatalog.Find(ruleId);
            return rule != null ? rule.Description : string.Empty;
        }
    }
}
