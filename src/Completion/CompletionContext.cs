using System.Collections.Generic;
using MSSQLTool.Model;

namespace MSSQLTool.Completion
{
    /// <summary>
    /// What kind of list the caret asks for; SqlCompletionAnalyzer.BuildCandidates fills each
    /// differently.
    /// </summary>
    internal enum CompletionContextKind
    {
        /// <summary>Nothing more specific is known: keywords, columns in scope, variables, functions.</summary>
        General,
        StatementStart,
        SelectList,
        /// <summary>A table source: FROM, INTO, UPDATE, MERGE … USING.</summary>
        DataSource,
        /// <summary>A table source after JOIN or APPLY.</summary>
        Join,
        /// <summary>After a joined source: its alias, ON, or the next clause.</summary>
        JoinCondition,
        /// <summary>After a source in FROM: its alias, a join, or the next clause.</summary>
        AfterSource,
        /// <summary>After "qualifier.": the columns of an alias or table, or the objects of a schema.</summary>
        Member,
        Predicate,
        GroupBy,
        OrderBy,
        /// <summary>An @name is being typed.</summary>
        Variable,
        /// <summary>After EXEC: procedures, or the parameters of the procedure written.</summary>
        Execute,
        /// <summary>A data type: DECLARE @x |, CAST(x AS |), a column definition.</summary>
        DataType,
        /// <summary>The column list of INSERT INTO t (…).</summary>
        ColumnList
    }

    /// <summary>
    /// What SqlCompletionAnalyzer.Analyze worked out about one caret. The collections are never
    /// null when the analyzer built the context.
    /// </summary>
    internal sealed class CompletionContext
    {
        public CompletionContextKind Kind { get; set; }

        /// <summary>The position SqlCaretPositionResolver reported.</summary>
        public SqlCaretKind ResolvedKind { get; set; }

        /// <summary>False when the resolver could not place the caret (Unknown).</summary>
        public bool PositionResolved { get; set; }

        public bool PositionDecidedByTree { get; set; }

        public string EnclosingClause { get; set; }

        /// <summary>The statement's first keyword, upper-case (SELECT, UPDATE, WITH, …).</summary>
        public string StatementKind { get; set; }

        public SqlPredicateState PredicateState { get; set; }

        public int PredicateDepth { get; set; }

        public string PredicateOwner { get; set; }

        /// <summary>The part of the word at the caret typed so far.</summary>
        public string Prefix { get; set; }

        /// <summary>The name before "." at the caret ("o" in "o.|", "dbo" in "FROM dbo.|").</summary>
        public string Qualifier { get; set; }

        /// <summary>
        /// The object whose members are offered: the table behind the qualifier, the target of
        /// INSERT INTO t (…), the procedure after EXEC.
        /// </summary>
        public string TargetObject { get; set; }

        public string TableSourceName { get; set; }

        public bool TableAliasWritten { get; set; }

        public bool AwaitingJoinPredicate { get; set; }

        public bool HasOmittedSchemaQualifier { get; set; }

        /// <summary>Editor column where the inserted text replaces the typed prefix.</summary>
        public int ReplacementStartColumn { get; set; }

        public bool InsertNeedsLeadingSpace { get; set; }

        public bool IsJoinSource { get; set; }

        public bool IsDataSourceMember { get; set; }

        /// <summary>No list belongs here: the caret is in a comment or string, on a number, or on a new name.</summary>
        public bool Suppress { get; set; }

        public bool HasParseErrors { get; set; }

        /// <summary>The caller handed in the statement's parse tree, so it was not parsed again.</summary>
        public bool AnalysisCacheHit { get; set; }

        /// <summary>Zero-based argument of the innermost open function call, or -1.</summary>
        public int ArgumentIndex { get; set; } = -1;

        /// <summary>The name (its last part) of that function call, or null.</summary>
        public string FunctionName { get; set; }

        /// <summary>The snippet shortcut the prefix spells exactly, or null.</summary>
        public string ExactSnippetPrefix { get; set; }

        public bool SnippetsEnabled { get; set; }

        public bool IsExplicitRequest { get; set; }

        /// <summary>"server|database" of the connection the list is for.</summary>
        public string MetadataScope { get; set; }

        public int CaretLine { get; set; }

        public int CaretColumn { get; set; }

        /// <summary>Caret offset in DocumentText; below zero when unknown.</summary>
        public int CaretOffset { get; set; } = -1;

        public int CaretInStatement { get; set; }

        /// <summary>The whole document, when the caller has it; the analyzer sees one statement only.</summary>
        public string DocumentText { get; set; }

        public string CurrentStatement { get; set; }

        /// <summary>CurrentStatement with comments and strings blanked, offsets kept.</summary>
        public string MaskedStatement { get; set; }

        /// <summary>The GO batch, when the caller has it.</summary>
        public string CurrentBatch { get; set; }

        /// <summary>Alias (or bare name of an unaliased source) → object name.</summary>
        public Dictionary<string, string> Aliases { get; set; } = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Objects the script creates: #temp tables before the statement, CTEs in it.</summary>
        public List<DatabaseObjectMetadata> LocalObjects { get; set; } = new List<DatabaseObjectMetadata>();

        /// <summary>Variables declared in the statement before the caret.</summary>
        public IReadOnlyList<DeclaredVariableInfo> DeclaredVariables { get; set; } = new List<DeclaredVariableInfo>();

        /// <summary>Variables declared earlier in the batch.</summary>
        public IReadOnlyList<DeclaredVariableInfo> BatchVariables { get; set; } = new List<DeclaredVariableInfo>();

        public List<string> SelectAliases { get; set; } = new List<string>();

        public IEnumerable<string> GroupByColumns { get; set; } = new List<string>();

        /// <summary>Column names the statement already uses, other than the one at the caret.</summary>
        public IEnumerable<string> ReferencedColumns { get; set; } = new List<string>();

        public List<SqlEditorDiagnostic> Diagnostics { get; set; } = new List<SqlEditorDiagnostic>();
    }
}
