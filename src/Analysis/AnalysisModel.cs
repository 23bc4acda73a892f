/*
 * Defines the data shared by the analysis features: a finding with its rule, severity, message and
 * character span; user settings whose per-rule map of severity strings can turn rules off or force
 * a severity; and a rule's catalog entry with Chinese and English texts chosen by
 * LocalizationManager.IsChinese. SeverityOverride and IsRuleDisabled read the same map in two
 * ways. Signature flattens the settings into one string that changes when any of them do.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MSSQLTool.Analysis
{
    internal sealed class AnalysisDiagnostic
    {
        public string RuleId;
        public AnalysisSeverity Severity;
        public string Message;
        public int Start;
        public int Length;
        /// <summary>
        /// End is exclusive: Start 10 and Length 5 give End 15, the first offset after the span.
        /// </summary>
        public int End { get { return Start + Length; } }
    }

    internal sealed class AnalysisSettings
    {
        public bool enabled = true;
        public bool showSquiggles = true;
        public bool showInfoSquiggles;
        public bool showHover = true;
        /// <summary>
        /// Keys compare case-insensitively, so "r1" and "R1" name the same rule. Values are free
        /// text read by SeverityOverride and IsRuleDisabled.
        /// </summary>
        public Dictionary<string, string> ruleSeverity = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public AnalysisSeverity? SeverityOverride(string ruleId)
        {
            if (string.IsNullOrEmpty(ruleId) || ruleSeverity == null) return null;
            string text;
            if (!ruleSeverity.TryGetValue(ruleId, out text) || string.IsNullOrWhiteSpace(text)) return null;
            switch (text.Trim().ToLowerInvariant())
            {
                // "off" yields null just like a missing or unknown value, so callers that must
                // tell "off" from "no override" check IsRuleDisabled first.
                case "off": return null;
                case "info": return AnalysisSeverity.Info;
                case "warning": return AnalysisSeverity.Warning;
                case "error": return AnalysisSeverity.Error;
                default: return null;
            }
        }

        public bool IsRuleDisabled(string ruleId)
        {
            string text;
            // Unlike SeverityOverride this does not trim the value, so only the exact text "off",
            // in any letter case, counts as disabled.
            return ruleSeverity != null && ruleSeverity.TryGetValue(ruleId, out text) && string.Equals(text, "off", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a string that changes whenever any setting below changes. Keys are sorted so
        /// dictionary order does not matter. For example, "1;1;0;1;R1=off".
        /// </summary>
        public string Signature()
        {
            var values = new List<string>() { enabled ? "1" : "0", showSquiggles ? "1" : "0", showInfoSquiggles ? "1" : "0", showHover ? "1" : "0" };
            if (ruleSeverity != null)
            {
                foreach (KeyValuePair<string, string> pair in ruleSeverity.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                    values.Add(pair.Key + "=" + pair.Value);
            }
            return string.Join(";", values);
        }
    }

    internal sealed class RuleDefinition
    {
        public string Id;
        public string Category;
        public AnalysisSeverity DefaultSeverity;
        public bool EnabledByDefault;
        public string TitleZh;
        public string TitleEn;
        public string MessageZh;
        public string MessageEn;
        public string DescriptionZh;
        public string DescriptionEn;

        public string Title { get { return LocalizationManager.IsChinese ? TitleZh : TitleEn; } }
        public string Description { get { return LocalizationManager.IsChinese ? DescriptionZh : DescriptionEn; } }

        public string Format(params object[] args)
        {
            var template = LocalizationManager.IsChinese ? MessageZh : MessageEn;
            // With no arguments the template comes back unchanged, and a template whose
            // placeholders don't match the arguments also comes back raw instead of throwing.
            try { return args == null || args.Length == 0 ? template : string.Format(template, args); }
            catch (FormatException) { return template; }
        }
    }
}
