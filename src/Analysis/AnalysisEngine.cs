using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MSSQLTool.Model;

namespace MSSQLTool.Analysis
{
    /// <summary>
    /// Runs the enabled rules over each statement of a script. The tagger, the overlay and the
    /// Code Analysis window each keep one engine and call Analyze on every pass.
    /// </summary>
    internal sealed class AnalysisEngine
    {
        /// <summary>
        /// Findings of every enabled rule, in text order, each with the severity the settings give
        /// its rule. Nothing when analysis is off. caretOffset is -1 when there is no caret; the
        /// findings do not depend on it.
        /// </summary>
        public List<AnalysisDiagnostic> Analyze(string text, AnalysisSettings settings, int caretOffset, CancellationToken cancellationToken = default(CancellationToken))
        {
            var results = new List<AnalysisDiagnostic>();
            if (settings == null || !settings.enabled || string.IsNullOrWhiteSpace(text)) return results;

            List<RuleDefinition> rules = RuleCatalog.Enabled(settings).ToList();
            SqlDocumentModel model = SqlDocumentModel.Get(text);
            foreach (SqlStatementRange statement in model.Statements.Statements)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var context = new RuleContext { Text = model.Text, Tokens = model.Tokens, Statement = statement, Model = model };
                foreach (RuleDefinition rule in rules)
                {
                    AnalysisRules.Run(rule.Id, context);
                }

                foreach (AnalysisDiagnostic diagnostic in context.Diagnostics)
                {
                    diagnostic.Severity = RuleCatalog.SeverityOf(RuleCatalog.Find(diagnostic.RuleId), settings);
                    results.Add(diagnostic);
                }
            }

            return results.OrderBy(d => d.Start).ThenBy(d => d.Length).ToList();
        }
    }
}
