namespace MSSQLTool.Completion
{
    /// <summary>What the caret is sitting in, as far as the scanner is able to tell.</summary>
    internal sealed class SqlCaretPosition
    {
        public SqlCaretKind Kind { get; set; }

        public string SourceName { get; set; }

        /// <summary>
        /// Set when an alias has already been written after the source name.
        /// </summary>
        public bool AliasWritten { get; set; }

        /// <summary>
        /// Set when the position accepts an ON clause next.
        /// </summary>
        public bool TakesOn { get; set; }

        /// <summary>True when the caret is in a predicate clause.</summary>
        public bool InPredicateClause { get; set; }

        /// <summary>The qualifier typed before the dot at the caret, if any.</summary>
        public string Qualifier { get; set; }

        /// <summary>Letters typed at the caret that have not yet been accepted.</summary>
        public string Prefix { get; set; }

        /// <summary>
        /// Set when an inserted completion must be preceded by a separator.
        /// </summary>
        public bool NeedsLeadingSeparator { get; set; }

        public bool OmittedSchemaQualifier { get; set; }

        public bool IsDataSourceMember { get; set; }

        public bool IsJoinSource { get; set; }

        /// <summary>
        /// Set when a parse tree, not the text scanner, decided this position.
        /// </summary>
        public bool DecidedByTree { get; set; }

        public string ActiveColumn { get; set; }
        public string PredicateOwner { get; set; }
        public string EnclosingClause { get; set; }
    }

    /// <summary>
    /// The kind of completion position SqlCaretPositionResolver reports.
    /// </summary>
    internal enum SqlCaretKind
    {
        Unknown,
        StatementStart,
        SelectList,
        /// <summary>A table source is expected (FROM, INTO, UPDATE).</summary>
        DataSource,
        /// <summary>After a joined source: its alias or its ON condition may follow.</summary>
        JoinSource,
        /// <summary>A table source is expected after JOIN or APPLY.</summary>
        Join,
        /// <summary>After "qualifier.", or after a source written in FROM.</summary>
        Member,
        Predicate,
        GroupBy,
        OrderBy,
        MergeSource
    }
}
