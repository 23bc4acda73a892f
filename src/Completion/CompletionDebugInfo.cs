using System;

namespace MSSQLTool.Completion
{
    // Debug data for one completion trigger: every client item with its score components,
    // aliases, local objects, variables, diagnostics, and an optional expectation checklist.

    /// <summary>One client item with its rank and score breakdown.
    /// TotalScore = Score + MatchScore + UsageBoost.</summary>
    internal sealed class CompletionDebugItem
    {
        public int Rank { get; set; }
        public string Kind { get; set; }
        public string DisplayText { get; set; }
        public string InsertText { get; set; }
        public int Score { get; set; }
        public int MatchScore { get; set; }
        public int UsageBoost { get; set; }
        public string Source { get; set; }
        public string Description { get; set; }
        public bool IsSystem { get; set; }

        /// <summary>
        /// Recomputed on each read, never stored: Score 50, MatchScore 30, UsageBoost 5 gives 85.
        /// </summary>
        public int TotalScore { get { return Score + MatchScore + UsageBoost; } }
        /// <summary>
        /// Derived from MatchScore alone, so changing Score or UsageBoost never changes the
        /// channel.
        /// </summary>
        public string MatchChannel { get { return CompletionDebugText.MatchChannel(MatchScore); } }
    }

    internal sealed class CompletionDebugAlias
    {
        public string Alias { get; set; }
        public string Target { get; set; }
        /// <summary>
        /// Null unless assigned.
        /// </summary>
        public DatabaseObjectMetadata Resolved { get; set; }
    }

    internal sealed class CompletionDebugLocal
    {
        public string Kind { get; set; }
        public string Name { get; set; }
        public int Columns { get; set; }
        public bool FromScript { get; set; }
    }

    internal sealed class CompletionDebugVariable
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Scope { get; set; }
    }

    internal sealed class CompletionDebugDiagnostic
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    /// <summary>One expectation: what was expected, what was offered, and whether
    /// there is a gap between them.</summary>
    internal sealed class CompletionDebugCheck
    {
        public string Label { get; set; }
        public string Expected { get; set; }
        public string Offered { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// A plain stored flag, not computed from Expected and Offered, so whoever builds the check
        /// must set it.
        /// </summary>
        public bool HasGap { get; set; }
    }

    /// <summary>What produced a debug report; anything unlisted reads as automatic completion.</summary>
    internal enum CompletionDebugOrigin
    {
        Automatic,
        Cache,
        Refresh,
        Manual,
        Suppressed
    }
}
