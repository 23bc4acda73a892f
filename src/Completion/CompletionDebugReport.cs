/*
 * Gathers what one completion analysis produced into a CompletionDebugReport, whose fields the
 * debug panel reads and whose text forms CompletionDebugText builds. Create first copies the caret
 * and document numbers it is given. When a CompletionContext is present, it also copies that
 * context, clamps the caret offsets, lists aliases, script objects and variables, and then runs
 * four fillers in a fixed order: metadata counts, completion settings, item rows and completeness
 * checks. FillCompleteness reads the VisibleLimit that FillSettings sets, so that order matters.
 * Object lookups by name go through FindObject, which turns a lookup failure into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSSQLTool.Helper;
using MSSQLTool.Model;

namespace MSSQLTool.Completion
{
    /// <summary>
    /// Everything the completion engine knows about one analysis, captured in a single pass.
    /// Built from the same inputs the engine used, for the debug panel and the agent prompt.
    /// </summary>
    internal sealed class CompletionDebugReport
    {
        /// <summary>
        /// Caps how many visible items FillItems turns into rows in Items. With 600 visible items,
        /// only the first 250 are described, but VisibleCount still reports 600.
        /// </summary>
        private const int MaximumRows = 250;
        /// <summary>
        /// Caps the rows kept in SampleCandidates when no item is visible. With 1000 candidates,
        /// only the first 40 are described.
        /// </summary>
        private const int MaximumSampleRows = 40;

        /// <summary>When this analysis ran, in local time.</summary>
        public DateTime TimestampLocal { get; set; }

        /// <summary>
        /// Picks the headline in OriginText. Any value without its own case there falls to the
        /// automatic-completion text.
        /// </summary>
        public CompletionDebugOrigin Origin { get; set; }

        /// <summary>True when the user explicitly asked for this list.</summary>
        public bool ExplicitRequest { get; set; }

        /// <summary>
        /// Taken as passed to Create; nothing in this class measures the time itself.
        /// </summary>
        public long ElapsedMilliseconds { get; set; }

        /// <summary>The note passed in with the analysis.</summary>
        public string Note { get; set; }

        // ----- caret and document -----

        public int CaretLine { get; set; }
        /// <summary>
        /// The caret position and the document sizes below are copied unchanged from Create's
        /// arguments and are filled even when the context is null.
        /// </summary>
        public int CaretColumn { get; set; }
        public int DocumentLength { get; set; }
        public int DocumentLastLine { get; set; }
        public int DocumentLastColumn { get; set; }
        public int DocumentVersion { get; set; }
        /// <summary>
        /// Create stores a null connection name as an empty string.
        /// </summary>
        public string ConnectionName { get; set; }
        /// <summary>
        /// Stays empty when Create gets no context; otherwise it is copied from the context as is.
        /// </summary>
        public string MetadataScope { get; set; }

        // ----- the resolved context -----

        public string ContextKind { get; set; }
        /// <summary>
        /// The kind fields hold enum names produced by ToString. When Create gets no context, these
        /// string fields stay null rather than empty, because the early return skips them.
        /// </summary>
        public string ResolvedKind { get; set; }
        public bool PositionResolved { get; set; }
        public bool PositionDecidedByTree { get; set; }
        public string EnclosingClause { get; set; }
        public string StatementKind { get; set; }
        public string PredicateState { get; set; }
        public int PredicateDepth { get; set; }
        public string PredicateOwner { get; set; }
        public string Prefix { get; set; }
        public string Qualifier { get; set; }
        /// <summary>
        /// Null strings from the context are stored as empty strings here, so an empty value can
        /// mean either null or empty in the context.
        /// </summary>
        public string TargetObject { get; set; }
        public string TableSourceName { get; set; }
        public bool TableAliasWritten { get; set; }
        public bool AwaitingJoinPredicate { get; set; }
        public bool OmittedSchemaQualifier { get; set; }
        /// <summary>
        /// Copied from the context without any clamping, unlike the caret offsets below.
        /// </summary>
        public int ReplacementStartColumn { get; set; }
        public bool InsertNeedsLeadingSpace { get; set; }
        public bool IsJoinSource { get; set; }
        public bool IsDataSourceMember { get; set; }
        public bool Suppress { get; set; }
        public bool HasParseErrors { get; set; }
        public int ArgumentIndex { get; set; }
        public string ExactSnippetPrefix { get; set; }
        public bool SnippetsEnabled { get; set; }

        /// <summary>
        /// Holds one entry per alias pair in the context, in enumeration order. Resolved is null
        /// when the alias target cannot be found in the metadata snapshot.
        /// </summary>
        public List<CompletionDebugAlias> Aliases { get; } = new List<CompletionDebugAlias>();
        /// <summary>
        /// Every entry is marked FromScript. The name is the qualified name when one is present,
        /// otherwise the plain name.
        /// </summary>
        public List<CompletionDebugLocal> LocalObjects { get; } = new List<CompletionDebugLocal>();
        /// <summary>
        /// Each name appears once, compared case-insensitively. Statement-scope variables are added
        /// before batch-scope ones, so a name declared in both is listed with statement scope.
        /// </summary>
        public List<CompletionDebugVariable> Variables { get; } = new List<CompletionDebugVariable>();
        /// <summary>
        /// Keeps the context's order. The two lists after it are sorted case-insensitively instead.
        /// </summary>
        public List<string> SelectAliases { get; } = new List<string>();
        public List<string> GroupByColumns { get; } = new List<string>();
        public List<string> ReferencedColumns { get; } = new List<string>();
        public List<CompletionDebugDiagnostic> Diagnostics { get; } = new List<CompletionDebugDiagnostic>();

        // ----- the statement the analysis worked on -----

        /// <summary>The statement the analysis worked on.</summary>
        public string StatementText { get; set; }
        /// <summary>
        /// Clamped to the range 0 to StatementText.Length. For a 30-character statement, a context
        /// value of 50 becomes 30 and -3 becomes 0.
        /// </summary>
        public int CaretInStatement { get; set; }

        /// <summary>The whole document, with the caret placed in it too.</summary>
        public string DocumentText { get; set; }
        /// <summary>
        /// Clamped to the document text. When there is no document text, it equals
        /// CaretInStatement, because the statement itself then stands in as the document.
        /// </summary>
        public int CaretInDocument { get; set; }

        /// <summary>
        /// Derived as CaretInDocument minus CaretInStatement, floored at 0. A caret at 120 in the
        /// document and 15 in the statement gives a statement start of 105.
        /// </summary>
        public int StatementStartInDocument { get; set; }

        /// <summary>The statement with literals and comments masked out.</summary>
        public string MaskedStatement { get; set; }

        /// <summary>
        /// Only the batch length is kept, not its text.
        /// </summary>
        public int BatchLength { get; set; }

        // ----- metadata -----

        public string MetadataScopeKey { get; set; }
        /// <summary>
        /// The metadata fields keep their defaults (null strings, zero counts) when Create gets no
        /// snapshot or no context.
        /// </summary>
        public string MetadataSource { get; set; }
        public string MetadataError { get; set; }
        public int MetadataObjects { get; set; }
        /// <summary>
        /// Sums the column counts of every object in the snapshot. Three objects with 4, 0 and 6
        /// columns give 10.
        /// </summary>
        public int MetadataColumns { get; set; }
        public int MetadataParameters { get; set; }
        public int MetadataDatabases { get; set; }
        public int MetadataLinkedServers { get; set; }
        public int MetadataCompatibility { get; set; }
        public int MetadataRevision { get; set; }
        /// <summary>
        /// Null when the snapshot carries DateTime's default value, so that an unset time is not
        /// shown as year one.
        /// </summary>
        public DateTime? MetadataLoadedUtc { get; set; }
        public DateTime? MetadataPublishedUtc { get; set; }
        public bool MetadataStale { get; set; }
        public bool MetadataPartial { get; set; }

        // ----- candidates -----

        public int CandidateCount { get; set; }
        /// <summary>
        /// Counts every visible item, including any past MaximumRows that get no row in Items.
        /// </summary>
        public int VisibleCount { get; set; }
        /// <summary>
        /// Set from the maximumItems setting. It stays 0 when reading the settings throws, and
        /// FillCompleteness then reports no truncation.
        /// </summary>
        public int VisibleLimit { get; set; }

        /// <summary>Generated but not shown because the prefix did not match them.</summary>
        public int FilteredOutCount { get; set; }

        /// <summary>Matched the prefix but cut by the display limit.</summary>
        public int TruncatedCount { get; set; }

        /// <summary>
        /// Rows keep their 1-based position in the visible list as Rank. Null entries are skipped,
        /// so ranks can have gaps.
        /// </summary>
        public List<CompletionDebugItem> Items { get; } = new List<CompletionDebugItem>();

        /// <summary>A sample of the candidates, kept when nothing is visible so an empty list can be explained.</summary>
        public List<CompletionDebugItem> SampleCandidates { get; } = new List<CompletionDebugItem>();

        /// <summary>How the visible items are distributed over their sources.</summary>
        public List<KeyValuePair<string, int>> SourceDistribution { get; } = new List<KeyValuePair<string, int>>();

        /// <summary>The settings that shape this list, for the panel's settings view.</summary>
        public List<string> SettingsSummary { get; } = new List<string>();

        /// <summary>
        /// The candidate pipeline check is added whenever a context is present. The column,
        /// variable and table source checks are added only when their conditions hold.
        /// </summary>
        public List<CompletionDebugCheck> Checks { get; } = new List<CompletionDebugCheck>();

        /// <summary>
        /// Copied from the context, so it stays false when there is no context.
        /// </summary>
        public bool AnalysisCacheHit { get; set; }

        /// <summary>Headline for the report header.</summary>
        public string OriginText
        {
            // Reads Origin at each call, so changing Origin later changes the headline.
            get
            {
                switch (Origin)
                {
                    case CompletionDebugOrigin.Cache:
                        return LocalizationManager.T("typing (cached candidate list)");

                    case CompletionDebugOrigin.Refresh:
                        return LocalizationManager.T("metadata refresh re-render");

                    case CompletionDebugOrigin.Manual:
                        return LocalizationManager.T("manual re-analysis");

                    case CompletionDebugOrigin.Suppressed:
                        return LocalizationManager.T("suppressed request");

                    default:
                        return LocalizationManager.T("automatic completion");
                }
            }
        }

        /// <summary>
        /// Builds a report from data the engine already produced. Nothing here changes the
        /// completion state; everything is read back out of the context and the snapshot.
        /// </summary>
        internal static CompletionDebugReport Create(
            CompletionDebugOrigin origin,
            CompletionContext context,
            IReadOnlyList<CompletionItem> candidates,
            IReadOnlyList<CompletionItem> visible,
            MetadataSnapshot metadata,
            string note,
            long elapsedMilliseconds,
            int caretLine,
            int caretColumn,
            int documentLength,
            int documentLastLine,
            int documentLastColumn,
            int documentVersion,
            string connectionName,
            bool explicitRequest)
        {
            // DateTime.Now is taken here, when the report is built, not when the analysis ran. The
            // string fields set to empty keep the panel free of nulls even when the early return
            // below fires.
            CompletionDebugReport report = new CompletionDebugReport
            {
                TimestampLocal = DateTime.Now,
                Origin = origin,
                ExplicitRequest = explicitRequest,
                ElapsedMilliseconds = elapsedMilliseconds,
                Note = note,
                CaretLine = caretLine,
                CaretColumn = caretColumn,
                DocumentLength = documentLength,
                DocumentLastLine = documentLastLine,
                DocumentLastColumn = documentLastColumn,
                DocumentVersion = documentVersion,
                ConnectionName = connectionName ?? string.Empty,
                MetadataScope = string.Empty,
                DocumentText = string.Empty,
                StatementText = string.Empty,
                MaskedStatement = string.Empty
            };

            // Without a context, the report carries only the header, caret and document numbers.
            // Metadata, settings, items and checks are all left out, including the settings, which
            // do not depend on the context.
            if (context == null)
            {
                return report;
            }

            // MetadataScope is copied without the null-to-empty step that the other strings get.
            report.MetadataScope = context.MetadataScope;
            report.ContextKind = context.Kind.ToString();
            report.ResolvedKind = context.ResolvedKind.ToString();
            report.PositionResolved = context.PositionResolved;
            report.PositionDecidedByTree = context.PositionDecidedByTree;
            report.EnclosingClause = context.EnclosingClause ?? string.Empty;
            report.StatementKind = context.StatementKind ?? string.Empty;
            report.PredicateState = context.PredicateState.ToString();
            report.PredicateDepth = context.PredicateDepth;
            report.PredicateOwner = context.PredicateOwner ?? string.Empty;
            report.Prefix = context.Prefix ?? string.Empty;
            report.Qualifier = context.Qualifier ?? string.Empty;
            report.TargetObject = context.TargetObject ?? string.Empty;
            report.TableSourceName = context.TableSourceName ?? string.Empty;
            report.TableAliasWritten = context.TableAliasWritten;
            report.AwaitingJoinPredicate = context.AwaitingJoinPredicate;
            report.OmittedSchemaQualifier = context.HasOmittedSchemaQualifier;
            report.ReplacementStartColumn = context.ReplacementStartColumn;
            report.InsertNeedsLeadingSpace = context.InsertNeedsLeadingSpace;
            report.IsJoinSource = context.IsJoinSource;
            report.IsDataSourceMember = context.IsDataSourceMember;
            report.Suppress = context.Suppress;
            report.HasParseErrors = context.HasParseErrors;
            report.AnalysisCacheHit = context.AnalysisCacheHit;
            report.ArgumentIndex = context.ArgumentIndex;
            report.ExactSnippetPrefix = context.ExactSnippetPrefix ?? string.Empty;
            report.SnippetsEnabled = context.SnippetsEnabled;

            report.StatementText = context.CurrentStatement ?? string.Empty;
            // Clamped after StatementText is set, so the length used is that of the possibly empty
            // statement.
            report.CaretInStatement = Math.Max(0, Math.Min(context.CaretInStatement, report.StatementText.Length));

            string documentText = context.DocumentText;
            if (string.IsNullOrEmpty(documentText))
            {
                // Without document text the caret is placed within the statement alone.
                documentText = report.StatementText;
                report.CaretInDocument = report.CaretInStatement;
            }
            else
            {
                // A negative caret offset is read as "caret at the end of the document". With 500
                // characters of text and an offset of -1, the caret lands at 500.
                int raw = context.CaretOffset >= 0 ? context.CaretOffset : documentText.Length;
                report.CaretInDocument = Math.Max(0, Math.Min(raw, documentText.Length));
            }
            report.DocumentText = documentText;
            // Both caret values are already clamped here. In the fallback case they are equal, so
            // the statement starts at 0.
            report.StatementStartInDocument = Math.Max(0, report.CaretInDocument - report.CaretInStatement);

            report.MaskedStatement = context.MaskedStatement ?? string.Empty;
            report.BatchLength = (context.CurrentBatch ?? string.Empty).Length;

            // Looks up each alias target through FindObject, which needs the metadata snapshot.
            // Without one, every Resolved value is null.
            foreach (KeyValuePair<string, string> pair in context.Aliases)
            {
                report.Aliases.Add(new CompletionDebugAlias
                {
                    Alias = pair.Key,
                    Target = pair.Value,
                    Resolved = FindObject(metadata, pair.Value)
                });
            }

            // Order is preserved as the context lists them.
            foreach (DatabaseObjectMetadata local in context.LocalObjects)
            {
                // Uses the column count as the context holds it; no metadata lookup is made for
                // script objects.
                report.LocalObjects.Add(new CompletionDebugLocal
                {
                    Kind = local.Kind.ToString(),
                    Name = string.IsNullOrWhiteSpace(local.QualifiedName) ? local.Name : local.QualifiedName,
                    Columns = local.Columns.Count,
                    FromScript = true
                });
            }

            // This set is shared by both loops below, so a name declared at statement scope hides
            // the same name at batch scope. A null name is counted as the empty string, so only
            // the first null-named variable is listed.
            HashSet<string> variableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (DeclaredVariableInfo variable in context.DeclaredVariables ?? Array.Empty<DeclaredVariableInfo>())
            {
                if (variable == null) continue;
                if (!variableNames.Add(variable.Name ?? string.Empty)) continue;
                report.Variables.Add(new CompletionDebugVariable
                {
                    Name = variable.Name,
                    Type = variable.Type,
                    Scope = LocalizationManager.T("statement")
                });
            }
            // Batch-scope variables come second and are kept only when their names were not
            // already taken by statement-scope ones.
            foreach (DeclaredVariableInfo variable in context.BatchVariables ?? Array.Empty<DeclaredVariableInfo>())
            {
                if (variable == null) continue;
                if (!variableNames.Add(variable.Name ?? string.Empty)) continue;
                report.Variables.Add(new CompletionDebugVariable
                {
                    Name = variable.Name,
                    Type = variable.Type,
                    Scope = LocalizationManager.T("batch")
                });
            }

            // The context lists are added as they are, without removing duplicates. Only the two
            // column lists are sorted, using a case-insensitive ordinal order.
            report.SelectAliases.AddRange(context.SelectAliases);
            report.GroupByColumns.AddRange(context.GroupByColumns.OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
            report.ReferencedColumns.AddRange(context.ReferencedColumns.OrderBy(c => c, StringComparer.OrdinalIgnoreCase));

            // Only the code and message of each diagnostic are kept; positions and any other
            // fields are dropped.
            foreach (SqlEditorDiagnostic diagnostic in context.Diagnostics)
            {
                report.Diagnostics.Add(new CompletionDebugDiagnostic
                {
                    Code = diagnostic.Code,
                    Message = diagnostic.Message
                });
            }

            // FillSettings must run before FillCompleteness, which reads VisibleLimit. FillItems
            // sets CandidateCount, which it then uses to decide whether fuzzy matching is allowed.
            FillMetadata(report, metadata);
            FillSettings(report);
            FillItems(report, context, candidates, visible, metadata);
            FillCompleteness(report, context, candidates, visible, metadata);

            return report;
        }

        // ----------------------------------------------------------------- sections

        private static void FillMetadata(CompletionDebugReport report, MetadataSnapshot metadata)
        {
            // With no snapshot, every metadata field keeps its default, so null strings and zero
            // counts mean "no snapshot" here.
            if (metadata == null) return;

            report.MetadataScopeKey = metadata.Scope ?? string.Empty;
            report.MetadataSource = metadata.Source ?? string.Empty;
            report.MetadataError = metadata.ErrorMessage ?? string.Empty;
            report.MetadataObjects = metadata.Objects.Count;
            // Walks every object once to sum columns, so the cost grows with the size of the
            // snapshot.
            report.MetadataColumns = metadata.Objects.Sum(o => o.Columns.Count);
            report.MetadataParameters = metadata.Parameters.Count;
            report.MetadataDatabases = metadata.Databases.Count;
            report.MetadataLinkedServers = metadata.LinkedServers.Count;
            report.MetadataCompatibility = metadata.CompatibilityLevel;
            report.MetadataRevision = metadata.Revision;
            report.MetadataLoadedUtc = metadata.LoadedUtc == default(DateTime) ? (DateTime?)null : metadata.LoadedUtc;
            report.MetadataPublishedUtc = metadata.PublishedUtc == default(DateTime) ? (DateTime?)null : metadata.PublishedUtc;
            report.MetadataStale = metadata.IsStale;
            report.MetadataPartial = metadata.IsPartial;
        }

        /// <summary>
        /// Sets VisibleLimit and the human-readable settings lines from one call to
        /// SettingsManager.
        /// </summary>
        private static void FillSettings(CompletionDebugReport report)
        {
            // If a failure happens partway through, the lines added before it stay in
            // SettingsSummary, and VisibleLimit keeps whatever value it reached.
            try
            {
                SettingsManager.SqlCompletionSettings settings = SettingsManager.GetSqlCompletionSettings();
                report.VisibleLimit = settings.maximumItems;

                report.SettingsSummary.Add(LocalizationManager.Format("commit key: {0}", settings.completionCommitKey));
                report.SettingsSummary.Add(LocalizationManager.Format("delay: {0} ms", settings.delayMilliseconds));
                report.SettingsSummary.Add(LocalizationManager.Format("maximum items: {0}", settings.maximumItems));
                report.SettingsSummary.Add(LocalizationManager.Format("object details: {0}", settings.showObjectDetails));
                report.SettingsSummary.Add(LocalizationManager.Format("column picker: {0}", settings.enableColumnPicker));
                report.SettingsSummary.Add(LocalizationManager.Format("recent-use ranking: {0}", settings.preferRecentlyUsed));
            }
            catch (Exception)
            {
                // Settings are optional; the report still states what it knows without them.
            }
        }

        /// <summary>
        /// Describes the visible items, tallies their sources and, when nothing is visible,
        /// describes a sample of the raw candidates.
        /// </summary>
        private static void FillItems(
            CompletionDebugReport report,
            CompletionContext context,
            IReadOnlyList<CompletionItem> candidates,
            IReadOnlyList<CompletionItem> visible,
            MetadataSnapshot metadata)
        {
            // A null list counts as zero. CandidateCount is then used below to decide whether
            // fuzzy matching is allowed.
            report.CandidateCount = candidates != null ? candidates.Count : 0;
            report.VisibleCount = visible != null ? visible.Count : 0;

            // Script-object names, so a visible item can be attributed to the script.
            HashSet<string> localNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both the qualified name and the plain name of each script object are added, so an
            // item can match on either form. Comparisons ignore case.
            foreach (DatabaseObjectMetadata local in context.LocalObjects)
            {
                if (!string.IsNullOrEmpty(local.QualifiedName)) localNames.Add(local.QualifiedName);
                if (!string.IsNullOrEmpty(local.Name)) localNames.Add(local.Name);
            }

            // Stays null when the usage store throws. It is still passed on to Describe, whose own
            // try block covers any failure that follows.
            Dictionary<string, int> boosts = null;
            try
            {
                boosts = CompletionUsageStore.BoostMap();
            }
            catch (Exception)
            {
                // Usage is optional.
            }

            // Fuzzy matching is only allowed when the candidate list is small enough.
            bool rescoreFuzzy = report.CandidateCount <= 4000;
            // The same prefix scores both the visible rows and the sample rows, so their match
            // scores can be compared.
            string prefix = context.Prefix ?? string.Empty;

            Dictionary<string, int> distribution = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only the first MaximumRows visible items get rows. For example, 50 visible items
            // give 50 rows, while 300 give 250.
            int rows = Math.Min(report.VisibleCount, MaximumRows);
            for (int i = 0; i < rows; i++)
            {
                CompletionItem item = visible[i];
                // A null entry is skipped, but the loop index still advances, so the rows that
                // follow keep their true positions as ranks.
                if (item == null) continue;

                CompletionDebugItem row = Describe(item, i + 1, prefix, rescoreFuzzy, boosts, localNames);
                report.Items.Add(row);
                // A row with no source is counted under the empty key, so sourceless rows are
                // grouped together rather than dropped.
                distribution.TryGetValue(row.Source ?? string.Empty, out int count);
                distribution[row.Source ?? string.Empty] = count + 1;
            }

            // Sources are ordered by count from high to low, with ties broken by ordinal name.
            // Counts of Keyword 5, Column 5 and Table 9 come out as Table, Column, Keyword.
            foreach (KeyValuePair<string, int> pair in distribution.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal))
            {
                report.SourceDistribution.Add(pair);
            }

            // When nothing is visible, a sample of the candidates is kept to explain the empty list.
            if (report.VisibleCount == 0 && candidates != null)
            {
                // The sample is taken from the first candidates in list order, not from the
                // best-scored ones. Ranks again follow list position, even when nulls are skipped.
                int sample = Math.Min(candidates.Count, MaximumSampleRows);
                for (int i = 0; i < sample; i++)
                {
                    CompletionItem item = candidates[i];
                    if (item == null) continue;
                    report.SampleCandidates.Add(Describe(item, i + 1, prefix, rescoreFuzzy, boosts, localNames));
                }
            }
        }

        private static CompletionDebugItem Describe(
            CompletionItem item,
            int rank,
            string prefix,
            bool allowFuzzy,
            Dictionary<string, int> boosts,
            HashSet<string> localNames)
        {
            // Each text property is read inside its own try block, so a failure in one leaves the
            // other fields intact and falls back to an empty string.
            string insertText;
            try { insertText = item.InsertText ?? string.Empty; }
            catch (Exception) { insertText = string.Empty; }

            string description;
            try { description = item.Description ?? string.Empty; }
            catch (Exception) { description = string.Empty; }

            // A MatchScore of -1 marks a row whose scoring failed. If MatchItem succeeds but Boost
            // throws, the match score is kept and the boost stays 0.
            int matchScore = -1;
            int boost = 0;
            try
            {
                matchScore = SqlCompletionAnalyzer.MatchItem(item, prefix, allowFuzzy);
                boost = CompletionUsageStore.Boost(boosts, item);
            }
            catch (Exception)
            {
                // A row the report cannot score is still worth showing on its own.
            }

            // Score is the engine's own score as stored on the item. MatchScore is recomputed here
            // for the current prefix, so the two can differ.
            return new CompletionDebugItem
            {
                Rank = rank,
                Kind = item.Kind.ToString(),
                DisplayText = item.DisplayText ?? string.Empty,
                InsertText = insertText,
                Score = item.Score,
                MatchScore = matchScore,
                UsageBoost = boost,
                Source = CompletionDebugText.DescribeItemSource(item, localNames),
                Description = description,
                IsSystem = item.IsSystem
            };
        }

        // ------------------------------------------------------------- completeness

        /// <summary>
        /// States, where one can be determined, what the engine should have offered and whether
        /// it did: the candidate pipeline, column coverage, variable coverage and table sources.
        /// </summary>
        private static void FillCompleteness(
            CompletionDebugReport report,
            CompletionContext context,
            IReadOnlyList<CompletionItem> candidates,
            IReadOnlyList<CompletionItem> visible,
            MetadataSnapshot metadata)
        {
            // Counts here are recomputed from the lists rather than read from the report, so a
            // null list counts as zero.
            int candidateCount = candidates != null ? candidates.Count : 0;
            int visibleCount = visible != null ? visible.Count : 0;
            int limit = report.VisibleLimit;

            // Assumes that visible items are a subset of the candidates. With 120 candidates and
            // 30 visible items, 90 are counted as filtered out by the prefix.
            report.FilteredOutCount = Math.Max(0, candidateCount - visibleCount);
            // With 80 visible items and a limit of 50, 30 are counted as truncated. A limit of 0,
            // as left by a settings failure, gives 0.
            report.TruncatedCount = limit > 0 ? Math.Max(0, visibleCount - limit) : 0;

            // The shown count is capped by the limit only when a limit is set. For 80 matched
            // items with a limit of 50, the check reads "matched 80 · shown 50".
            report.Checks.Add(new CompletionDebugCheck
            {
                Label = LocalizationManager.T("candidate pipeline"),
                Expected = LocalizationManager.Format("generated {0}", candidateCount),
                Offered = LocalizationManager.Format("matched {0} · shown {1}", visibleCount, limit > 0 ? Math.Min(visibleCount, limit) : visibleCount),
                Detail = LocalizationManager.Format("filtered out by the prefix: {0} · over the display limit: {1}", report.FilteredOutCount, report.TruncatedCount)
            });

            // The column check runs only when a target object resolves and has at least one
            // column; otherwise no column coverage line is added.
            DatabaseObjectMetadata target = ResolveTargetObject(context, metadata);
            if (target != null && target.Columns.Count > 0)
            {
                // Expected names are deduplicated case-insensitively, keeping the first spelling
                // seen. Columns that are null or have empty names are skipped.
                List<string> expected = new List<string>();
                HashSet<string> seenColumn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ColumnMetadata column in target.Columns)
                {
                    if (column == null || string.IsNullOrEmpty(column.Name)) continue;
                    if (seenColumn.Add(column.Name)) expected.Add(column.Name);
                }

                HashSet<string> offered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Compares against all candidates, not just the visible ones, so a column hidden
                // only by the prefix still counts as offered.
                foreach (CompletionItem item in candidates ?? Array.Empty<CompletionItem>())
                {
                    if (item == null || item.Kind != CompletionItemKind.Column) continue;
                    if (!string.IsNullOrEmpty(item.DisplayText)) offered.Add(item.DisplayText);
                }

                // If the source has Id and Name and the list offers id and Extra, the result is
                // nothing missing and Extra unexpected, because both checks ignore case.
                List<string> missing = expected.Where(name => !offered.Contains(name)).ToList();
                List<string> unexpected = offered.Where(name => expected.All(e => !string.Equals(e, name, StringComparison.OrdinalIgnoreCase))).ToList();

                // At most 20 names are listed in each part of the detail, so a long gap is
                // shortened while its count stays visible in the Expected and Offered lines.
                string detail = missing.Count == 0
                    ? LocalizationManager.T("every column of the source is offered")
                    : LocalizationManager.Format("missing: {0}", string.Join(", ", missing.Take(20)));
                if (unexpected.Count > 0)
                {
                    detail += " · " + LocalizationManager.Format("unexpected columns: {0}", string.Join(", ", unexpected.Take(20)));
                }

                // Any missing or unexpected column marks a gap.
                report.Checks.Add(new CompletionDebugCheck
                {
                    Label = LocalizationManager.T("column coverage"),
                    Expected = LocalizationManager.Format("{0} columns of {1}", expected.Count, string.IsNullOrEmpty(target.QualifiedName) ? target.Name : target.QualifiedName),
                    Offered = LocalizationManager.Format("{0} offered", offered.Count),
                    Detail = detail,
                    HasGap = missing.Count > 0 || unexpected.Count > 0
                });
            }

            // Declared variables, statement and batch scope together.
            List<string> expectedVariables = new List<string>();
            // Names are put into the @name form before deduplication, so "total" and "@Total"
            // count as one expected variable.
            HashSet<string> seenVariable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DeclaredVariableInfo variable in context.DeclaredVariables ?? Array.Empty<DeclaredVariableInfo>())
            {
                AddVariable(expectedVariables, seenVariable, variable);
            }
            foreach (DeclaredVariableInfo variable in context.BatchVariables ?? Array.Empty<DeclaredVariableInfo>())
            {
                AddVariable(expectedVariables, seenVariable, variable);
            }

            if (expectedVariables.Count > 0)
            {
                HashSet<string> offeredVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Any candidate whose display text starts with @ counts as an offered variable,
                // whatever its kind. System variables offered this way raise the offered count,
                // but they are not reported as a gap.
                foreach (CompletionItem item in candidates ?? Array.Empty<CompletionItem>())
                {
                    if (item == null || string.IsNullOrEmpty(item.DisplayText) || item.DisplayText[0] != '@') continue;
                    offeredVariables.Add(item.DisplayText);
                }

                // Expected names always carry a leading @, so a candidate shown without the @
                // would be reported as missing.
                List<string> missing = expectedVariables.Where(name => !offeredVariables.Contains(name)).ToList();
                report.Checks.Add(new CompletionDebugCheck
                {
                    Label = LocalizationManager.T("variable coverage"),
                    Expected = LocalizationManager.Format("{0} variables in scope", expectedVariables.Count),
                    Offered = LocalizationManager.Format("{0} offered", offeredVariables.Count),
                    Detail = missing.Count == 0
                        ? LocalizationManager.T("every variable in scope is offered")
                        : LocalizationManager.Format("missing: {0}", string.Join(", ", missing.Take(20))),
                    HasGap = missing.Count > 0
                });
            }

            // Schema coverage: when the snapshot holds tables or views, the source list should
            // have reached the engine. An empty result in that case is the case worth seeing.
            if (metadata != null && metadata.Objects.Count > 0)
            {
                // The table source check applies only while completing a data source or a join. It
                // also needs a snapshot with at least one object.
                bool dataSource = context.Kind == CompletionContextKind.DataSource || context.Kind == CompletionContextKind.Join;
                if (dataSource)
                {
                    // Distinct by plain name, so the same table name in two schemas counts once.
                    // Objects with a kind other than table, view or synonym are left out.
                    List<string> knownSources = metadata.Objects
                        .Where(o => o != null && IsSourceObject(o.Kind) && !string.IsNullOrEmpty(o.Name))
                        .Select(o => o.Name)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (knownSources.Count > 0)
                    {
                        // Offered sources are taken from all candidates, before the prefix filter,
                        // matching the wording of the Offered line below.
                        HashSet<string> offeredSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (CompletionItem item in candidates ?? Array.Empty<CompletionItem>())
                        {
                            if (item == null || !IsSourceObject(item.Kind) || string.IsNullOrEmpty(item.DisplayText)) continue;
                            offeredSources.Add(item.DisplayText);
                        }

                        // A gap is flagged only when no table source at all reached the candidate
                        // list. A partial count, such as 3 offered out of 40 known, is not
                        // flagged.
                        report.Checks.Add(new CompletionDebugCheck
                        {
                            Label = LocalizationManager.T("table source coverage"),
                            Expected = LocalizationManager.Format("{0} tables/views in the snapshot", knownSources.Count),
                            Offered = LocalizationManager.Format("{0} offered before the prefix filter", offeredSources.Count),
                            Detail = offeredSources.Count == 0
                                ? LocalizationManager.T("the snapshot has table sources but none reached the list")
                                : LocalizationManager.T("table sources reached the list; the prefix filter decides what is shown"),
                            HasGap = offeredSources.Count == 0
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Counts tables, views and synonyms as table sources, both for snapshot objects and for
        /// completion items.
        /// </summary>
        private static bool IsSourceObject(CompletionItemKind kind)
        {
            return kind == CompletionItemKind.Table || kind == CompletionItemKind.View || kind == CompletionItemKind.Synonym;
        }

        private static void AddVariable(List<string> names, HashSet<string> seen, DeclaredVariableInfo variable)
        {
            if (variable == null || string.IsNullOrEmpty(variable.Name)) return;

            string name = variable.Name[0] == '@' ? variable.Name : "@" + variable.Name;
            if (seen.Add(name)) names.Add(name);
        }

        /// <summary>
        /// Tries three steps in order: the target object name in the metadata, then the qualifier
        /// mapped through the alias table, then a script object whose plain or qualified name
        /// equals the target. The script lookup uses only TargetObject, not the name the alias
        /// pointed to.
        /// </summary>
        private static DatabaseObjectMetadata ResolveTargetObject(CompletionContext context, MetadataSnapshot metadata)
        {
            DatabaseObjectMetadata target = FindObject(metadata, context.TargetObject);
            if (target == null && !string.IsNullOrWhiteSpace(context.Qualifier)
                && context.Aliases != null
                && context.Aliases.TryGetValue(context.Qualifier, out string underlying))
            {
                target = FindObject(metadata, underlying);
            }

            if (target == null && !string.IsNullOrWhiteSpace(context.TargetObject))
            {
                foreach (DatabaseObjectMetadata local in context.LocalObjects)
                {
                    if (local == null) continue;
                    if (string.Equals(local.Name, context.TargetObject, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(local.QualifiedName, context.TargetObject, StringComparison.OrdinalIgnoreCase))
                    {
                        // A script object is returned only when neither metadata lookup found
                        // anything, so an object in the snapshot wins over a script object with
                        // the same name.
                        return local;
                    }
                }
            }

            return target;
        }

        /// <summary>
        /// Returns null when there is no snapshot or the name is blank, and also when normalization
        /// or the index lookup throws. Callers therefore treat "not found" and "failed" alike.
        /// </summary>
        private static DatabaseObjectMetadata FindObject(MetadataSnapshot metadata, string target)
        {
            if (metadata == null || string.IsNullOrWhiteSpace(target)) return null;

            try
            {
                // Looks the name up through the snapshot's index.
                string normalized = DatabaseIdentifier.NormalizeSqlServer(target);
                // The predicate accepts an object when either its qualified name or its plain name
                // matches the normalized target, so both "dbo.Orders" and "Orders" can resolve.
                return metadata.GetIndex().Find(normalized, (o, t) =>
                    SqlCompletionAnalyzer.ObjectMatches(o.QualifiedName, t)
                    || SqlCompletionAnalyzer.ObjectMatches(o.Name, t));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ----------------------------------------------------------------- presenting

        /// <summary>
        /// A plain-text form of the report for the copy buttons.
        /// </summary>
        public string BuildPlainText()
        {
            // Formatting is delegated entirely to CompletionDebugText, which reads the report's
            // public fields.
            return CompletionDebugText.BuildPlainText(this);
        }

        /// <summary>
        /// A prompt for the agent, built from this report.
        /// </summary>
        public string BuildAgentPrompt()
        {
            // Like the plain-text form, the prompt is built from the report as it stands now, so
            // fields changed after Create show up in it.
            return CompletionDebugText.BuildAgentPrompt(this);
        }
    }
}
