/*
 * Turns a CompletionDebugReport snapshot of one SQL completion request into readable text in two
 * forms: a sectioned plain-text report and a Markdown prompt with fenced code blocks and pipe
 * tables. BuildPlainText joins BuildParseSection, BuildDataSourceSection and BuildItemsSection
 * under headings. BuildAgentPrompt reads the same report fields directly and lays them out on its
 * own. Both render the query through RenderStatementWithCaret and RenderDocumentWithCaret, which
 * split text on '\n', clamp offsets, draw a ^ marker line under the caret and cut the output to a
 * line window. Single values are flattened by OneLine and, inside tables, escaped by Cell. The
 * class holds no fields beyond its constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace MSSQLTool.Completion
{
    internal static class CompletionDebugText
    {
        /// <summary>
        /// The statement view shows at most four lines above and seven below the caret line, so at
        /// most twelve lines in all. The two document limits cap the plain-text and prompt
        /// renderings of the whole query. MaximumDocumentLines is also used as a character cap for
        /// flattened values in OneLine calls and in Cell.
        /// </summary>
        private const int StatementLinesBeforeCaret = 4;
        private const int StatementLinesAfterCaret = 7;
        private const int MaximumDocumentLines = 400;
        private const int MaximumPromptDocumentLines = 200;

        /// <summary>
        /// Picks a channel label by the exact score value. A score between the listed values falls
        /// to the default: 15 prints as "15" in current-culture digits, and any negative score
        /// prints the no-match label. Zero has its own case and is labelled as an empty prefix
        /// instead of being shown as a number.
        /// </summary>
        internal static string MatchChannel(int matchScore)
        {
            switch (matchScore)
            {
                case 60: return LocalizationManager.T("exact");
                case 40: return LocalizationManager.T("prefix");
                case 30: return LocalizationManager.T("name segment");
                case 25: return LocalizationManager.T("initials");
                case 10: return LocalizationManager.T("substring");
                case 5: return LocalizationManager.T("in order");
                case 2: return LocalizationManager.T("fuzzy");
                case 0: return LocalizationManager.T("empty prefix");
                default:
                    return matchScore < 0
                               ? LocalizationManager.T("no match")
                               : matchScore.ToString(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Returns the first description that applies, in a fixed order: database object metadata,
        /// then an explicit SourceLabel, then a label chosen by item kind. A null item yields an
        /// empty string.
        /// </summary>
        internal static string DescribeItemSource(CompletionItem item, ICollection<string> localObjectNames)
        {
            if (item == null)
            {
                return string.Empty;
            }

            var metadata = item.ObjectSource;
            if (metadata != null)
            {
                // The object counts as a script object when either its qualified name or its bare
                // name is in localObjectNames. Membership is decided by the collection's own
                // Contains, so case handling follows whatever comparer the collection uses. A null
                // collection makes every metadata object read as database metadata.
                bool fromScript = localObjectNames != null
                                  && ((!string.IsNullOrEmpty(metadata.QualifiedName) && localObjectNames.Contains(metadata.QualifiedName))
                                      || (!string.IsNullOrEmpty(metadata.Name) && localObjectNames.Contains(metadata.Name)));
                string origin = fromScript
                                    ? LocalizationManager.T("script object")
                                    : LocalizationManager.T("database metadata");
                // Origin, kind and qualified name are joined with the middle-dot separator that
                // the whole report uses.
                return origin + " · " + metadata.Kind + " · " + metadata.QualifiedName;
            }

            if (!string.IsNullOrEmpty(item.SourceLabel))
            {
                // The owner is appended after the label only when it is non-empty. Otherwise the
                // label stands alone.
                return string.IsNullOrEmpty(item.SourceOwner)
                           ? LocalizationManager.T(item.SourceLabel)
                           : LocalizationManager.T(item.SourceLabel) + " · " + item.SourceOwner;
            }

            switch (item.Kind)
            {
                case CompletionItemKind.Snippet: return LocalizationManager.T("snippet library");
                case CompletionItemKind.Keyword: return LocalizationManager.T("built-in keyword list");
                case CompletionItemKind.Type: return LocalizationManager.T("built-in data types");
                case CompletionItemKind.Function: return LocalizationManager.T("built-in function list");
                case CompletionItemKind.Join: return LocalizationManager.T("join inference");
                case CompletionItemKind.Parameter: return LocalizationManager.T("variable / routine parameter");
                case CompletionItemKind.Column: return LocalizationManager.T("column");
                // Any kind without its own case prints its enum name.
                default: return item.Kind.ToString();
            }
        }

        // Marks the caret with ^ and keeps a fixed window around it, so deep scrolls do not flood the panel.
        internal static string RenderStatementWithCaret(string statement, int caret)
        {
            string sql = statement ?? string.Empty;
            // Out-of-range carets are pinned to the text bounds. A caret of -3 becomes 0, and 99
            // on a 20-character statement becomes 20, the position just past the last character.
            int caretClamped = Math.Max(0, Math.Min(caret, sql.Length));

            int caretLine = 0;
            int lineStart = 0;
            // Counting '\n' characters before the caret gives its 0-based line, and lineStart ends
            // on the character after the last newline seen. For "SELECT a\nFROM t" with caret 10,
            // the newline at index 8 makes caretLine 1, lineStart 9 and caretColumn 1.
            for (int index = 0; index < caretClamped; index++)
            {
                if (sql[index] == '\n')
                {
                    caretLine++;
                    lineStart = index + 1;
                }
            }

            int caretColumn = caretClamped - lineStart;
            var lines = new List<string>();
            int searchPosition = 0;
            // Splits on '\n' and strips a trailing '\r' from each line, so CRLF and LF text yield
            // the same lines. The loop always adds at least one entry, and text that ends in '\n'
            // adds a final empty line.
            while (true)
            {
                int newline = sql.IndexOf('\n', searchPosition);
                string line = newline < 0 ? sql.Substring(searchPosition) : sql.Substring(searchPosition, newline - searchPosition);
                lines.Add(line.TrimEnd('\r'));
                if (newline < 0)
                {
                    break;
                }

                searchPosition = newline + 1;
            }

            if (lines.Count == 0)
            {
                lines.Add(string.Empty);
            }

            if (caretLine >= lines.Count)
            {
                caretLine = lines.Count - 1;
            }

            int firstLine = Math.Max(0, caretLine - StatementLinesBeforeCaret);
            int lastLine = Math.Min(lines.Count - 1, caretLine + StatementLinesAfterCaret);
            // The gutter width is the digit count of the largest 1-based line number shown. In the
            // example above every number is padded to two characters, so the pipes line up.
            int gutter = (lastLine + 1).ToString(CultureInfo.CurrentCulture).Length;

            var output = new System.Text.StringBuilder();
            // An ellipsis marks hidden lines above the window. Its indent of gutter plus three
            // spans the number and the " | " separator, so the ellipsis sits at the start of the
            // text column.
            if (firstLine > 0)
            {
                output.Append(' ', gutter + 3).Append('…').AppendLine();
            }

            for (int line = firstLine; line <= lastLine; line++)
            {
                // Each line number is left-padded to the gutter width and followed by " | " and
                // the line's text.
                output.Append(' ', Math.Max(0, gutter - (line + 1).ToString(CultureInfo.CurrentCulture).Length)).Append(line + 1).Append(" | ").AppendLine(lines[line]);
                if (line == caretLine)
                {
                    // The marker line leaves the number column blank and places the ^ under the
                    // caret column. DisplaySpaces turns the characters before the caret into
                    // blanks, expanding tabs the same way on every marker line.
                    output.Append(' ', gutter).Append(" | ").Append(DisplaySpaces(lines[line], caretColumn)).Append("^ ").Append(LocalizationManager.T("caret")).AppendLine();
                }
            }

            if (lastLine < lines.Count - 1)
            {
                output.Append(' ', gutter + 3).Append('…').AppendLine();
            }

            // Trailing line breaks are trimmed so callers can AppendLine the result without
            // leaving an empty line behind it.
            return output.ToString().TrimEnd('\r', '\n');
        }

        // Whole batch for the detail view: the caret line is marked and a window is kept only when the document is huge.
        internal static string RenderDocumentWithCaret(string document, int caret, int statementStart, int statementEnd, int maximumLines)
        {
            string text = document ?? string.Empty;
            int caretClamped = Math.Max(0, Math.Min(caret, text.Length));
            int statementStartClamped = Math.Max(0, Math.Min(statementStart, text.Length));
            // The statement end is clamped to be no less than the clamped start. A reversed or
            // negative range therefore collapses to an empty statement at its start offset.
            int statementEndClamped = Math.Max(statementStartClamped, Math.Min(statementEnd, text.Length));
            var lines = new List<string>();
            var lineStarts = new List<int>();
            int searchPosition = 0;
            // Unlike the statement renderer, this split also records each line's start offset. The
            // line lookups below compare raw document offsets against these starts.
            while (true)
            {
                int newline = text.IndexOf('\n', searchPosition);
                lineStarts.Add(searchPosition);
                lines.Add((newline < 0 ? text.Substring(searchPosition) : text.Substring(searchPosition, newline - searchPosition)).TrimEnd('\r'));
                if (newline < 0)
                {
                    break;
                }

                searchPosition = newline + 1;
            }

            int caretLine = 0;
            for (int line = 0; line < lineStarts.Count; line++)
            {
                if (lineStarts[line] <= caretClamped)
                {
                    caretLine = line;
                }
            }

            int caretColumn = caretClamped - lineStarts[caretLine];
            int statementFirstLine = 0;
            for (int line = 0; line < lineStarts.Count; line++)
            {
                if (lineStarts[line] <= statementStartClamped)
                {
                    statementFirstLine = line;
                }
            }

            int statementLastLine = statementFirstLine;
            // The last statement line is the last line that starts strictly before the end offset.
            // A statement that ends right after a newline therefore does not mark the following
            // line, and an empty statement marks only its first line.
            if (statementEndClamped > statementStartClamped)
            {
                for (int line = 0; line < lineStarts.Count; line++)
                {
                    if (lineStarts[line] < statementEndClamped)
                    {
                        statementLastLine = line;
                    }
                }
            }

            int firstLine = 0;
            int lastLine = lines.Count - 1;
            if (maximumLines > 0 && lines.Count > maximumLines)
            {
                firstLine = Math.Max(0, caretLine - maximumLines / 2);
                lastLine = Math.Min(lines.Count - 1, firstLine + maximumLines - 1);
                firstLine = Math.Max(0, lastLine - maximumLines + 1);
            }

            int gutter = (lastLine + 1).ToString(CultureInfo.CurrentCulture).Length;
            // The builder's starting capacity follows the text size but is capped at 65536, so
            // huge documents do not reserve a matching buffer up front.
            var output = new System.Text.StringBuilder(Math.Min(text.Length + 256, 65536));
            if (firstLine > 0)
            {
                // An indent of gutter plus five also covers the two-character statement marker
                // column ahead of the number.
                output.Append(' ', gutter + 5).Append('…').AppendLine();
            }

            for (int line = firstLine; line <= lastLine; line++)
            {
                // Lines inside the statement range get a "> " prefix, and all other lines get two
                // blanks, so the numbers stay aligned.
                bool inStatement = line >= statementFirstLine && line <= statementLastLine;
                output.Append(inStatement ? "> " : "  ").Append(' ', Math.Max(0, gutter - (line + 1).ToString(CultureInfo.CurrentCulture).Length)).Append(line + 1).Append(" | ").AppendLine(lines[line]);
                if (line == caretLine)
                {
                    // The marker line starts with two blanks in place of the marker column,
                    // keeping the ^ aligned with the text above it.
                    output.Append("  ").Append(' ', gutter).Append(" | ").Append(DisplaySpaces(lines[line], caretColumn)).Append("^ ").Append(LocalizationManager.T("caret")).AppendLine();
                }
            }

            if (lastLine < lines.Count - 1)
            {
                output.Append(' ', gutter + 5).Append('…').AppendLine();
            }

            return output.ToString().TrimEnd('\r', '\n');
        }

        // A trailing empty final line still counts, so "SELECT x " and "SELECT x\n" are told apart from each other.
        internal static int CountLines(string value)
        {
            // Null and empty input both count as one line. Otherwise the result is the number of
            // '\n' characters plus one, so "a\nb\n" gives 3. A lone '\r' does not start a line.
            // This matches the line count produced by the renderers' split.
            if (string.IsNullOrEmpty(value))
            {
                return 1;
            }

            int lines = 1;
            for (int index = 0; index < value.Length; index++)
            {
                if (value[index] == '\n')
                {
                    lines++;
                }
            }

            return lines;
        }

        internal static int LineNumberAt(string value, int offset)
        {
            string text = value ?? string.Empty;
            int end = Math.Max(0, Math.Min(offset, text.Length));
            int line = 0;
            for (int index = 0; index < end; index++)
            {
                if (text[index] == '\n')
                {
                    line++;
                }
            }

            return line;
        }

        /// <summary>
        /// Builds the blank run that puts the ^ under the caret column. Each tab before the column
        /// becomes four spaces and every other character becomes one. A column past the end of the
        /// line is padded with plain spaces for the remainder. A column of zero or less gives an
        /// empty string.
        /// </summary>
        private static string DisplaySpaces(string line, int column)
        {
            var output = new System.Text.StringBuilder(Math.Max(0, column));
            int copied = Math.Min(column, (line ?? string.Empty).Length);
            for (int index = 0; index < copied; index++)
            {
                if (line[index] == '\t')
                {
                    output.Append("    ");
                }
                else
                {
                    output.Append(' ');
                }
            }

            if (column > copied)
            {
                output.Append(' ', column - copied);
            }

            return output.ToString();
        }

        /// <summary>
        /// Builds the header block, the statement and document renderings, the parse fields and the
        /// optional coverage block. A null report gives an empty string. Empty collections and
        /// blank optional values drop their whole lines rather than print labels with nothing after
        /// them.
        /// </summary>
        internal static string BuildParseSection(CompletionDebugReport report)
        {
            if (report == null)
            {
                return string.Empty;
            }

            var section = new System.Text.StringBuilder(3072);
            section.AppendLine(LocalizationManager.T("SQL completion debug snapshot"));
            // The local timestamp is printed as year-month-day and 24-hour time, using the current
            // culture.
            section.Append("  ").Append(LocalizationManager.T("time")).Append(": ").AppendLine(report.TimestampLocal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture));
            section.Append("  ").Append(LocalizationManager.T("source")).Append(": ").Append(report.OriginText).Append(" · ")
                 .Append(LocalizationManager.T("trigger")).Append(": ").Append(report.ExplicitRequest ? LocalizationManager.T("Ctrl+Space / explicit") : LocalizationManager.T("typing")).Append(" · ")
                 .Append(LocalizationManager.T("elapsed")).Append(": ").Append(report.ElapsedMilliseconds.ToString(CultureInfo.CurrentCulture)).AppendLine(" ms");
            if (!string.IsNullOrWhiteSpace(report.Note))
            {
                section.Append("  ").Append(LocalizationManager.T("note")).Append(": ").AppendLine(report.Note);
            }

            // Caret line and column are printed exactly as stored on the report, labelled as
            // 0-based.
            section.Append("  ").Append(LocalizationManager.T("caret")).Append(": ").AppendLine(LocalizationManager.Format("line {0}, column {1} (0-based)", report.CaretLine, report.CaretColumn));
            section.Append("  ").Append(LocalizationManager.T("document")).Append(": ").AppendLine(LocalizationManager.Format(
                "{0} characters · last line {1}:{2} · version {3}",
                report.DocumentLength,
                report.DocumentLastLine,
                report.DocumentLastColumn,
                report.DocumentVersion));
            section.Append("  ").Append(LocalizationManager.T("connection")).Append(": ").AppendLine(string.IsNullOrWhiteSpace(report.ConnectionName) ? LocalizationManager.T("(none)") : report.ConnectionName);
            // A blank scope prints a none placeholder. Any other scope is shown with its '|'
            // separators written as '/'.
            section.Append("  ").Append(LocalizationManager.T("metadata scope")).Append(": ").AppendLine(string.IsNullOrWhiteSpace(report.MetadataScope) ? LocalizationManager.T("(none)") : report.MetadataScope.Replace('|', '/'));
            section.Append("  ").Append(LocalizationManager.T("analysis cache")).Append(": ").AppendLine(report.AnalysisCacheHit ? LocalizationManager.T("hit (reused parse result)") : LocalizationManager.T("new analysis this request"));
            if (report.SettingsSummary.Count > 0)
            {
                section.Append("  ").Append(LocalizationManager.T("settings")).Append(": ").AppendLine(string.Join(" · ", report.SettingsSummary));
            }

            section.AppendLine();
            section.AppendLine("== " + LocalizationManager.T("statement and caret") + " ==");
            // The statement view uses the caret offset within the statement. The document view
            // below uses the caret offset within the whole document.
            section.AppendLine(RenderStatementWithCaret(report.StatementText, report.CaretInStatement));
            section.Append("  ").AppendLine(LocalizationManager.Format(
                "caret offset in statement: {0} / {1} · batch length: {2}",
                report.CaretInStatement,
                (report.StatementText ?? string.Empty).Length,
                report.BatchLength));
            // The masked statement is printed only when it is non-empty and differs ordinally from
            // the statement text. It is flattened to one line and cut at 400 characters.
            if (!string.IsNullOrEmpty(report.MaskedStatement) && !string.Equals(report.MaskedStatement, report.StatementText, StringComparison.Ordinal))
            {
                section.Append("  ").Append(LocalizationManager.T("masked statement (comments and strings blanked)")).Append(": ")
                       .AppendLine(OneLine(report.MaskedStatement, MaximumDocumentLines));
            }
            int documentLines = CountLines(report.DocumentText);
            // These convert document offsets to 1-based lines for the summary line. The last line
            // is found at start + length - 1, the statement's final character, kept no lower than
            // start. For start 10 and length 5 it checks offset 14; with length 0 it checks offset
            // 10, so both ends give the same line.
            int statementFirstLine = LineNumberAt(report.DocumentText, report.StatementStartInDocument) + 1;
            int statementLastLine = LineNumberAt(report.DocumentText, Math.Max(report.StatementStartInDocument, report.StatementStartInDocument + (report.StatementText ?? string.Empty).Length - 1)) + 1;
            section.Append("  ").AppendLine(LocalizationManager.Format("query text: {0} characters, {1} lines · this request parsed lines {2}-{3} only", (report.DocumentText ?? string.Empty).Length, documentLines, statementFirstLine, statementLastLine));
            section.AppendLine();
            section.AppendLine("== " + LocalizationManager.T("complete query text") + " ==");
            // Here the statement end is passed as start + length, an exclusive end, which matches
            // the strict comparison RenderDocumentWithCaret uses for the last marked line.
            section.AppendLine(RenderDocumentWithCaret(report.DocumentText, report.CaretInDocument, report.StatementStartInDocument, report.StatementStartInDocument + (report.StatementText ?? string.Empty).Length, MaximumDocumentLines));
            // The window note appears under the same condition that makes RenderDocumentWithCaret
            // cut the document to 400 lines, because both count lines as newlines plus one.
            if (documentLines > MaximumDocumentLines)
            {
                section.Append("  ").AppendLine(LocalizationManager.Format("the block above is the window around the caret; the document has {0} lines", documentLines));
            }

            section.Append("  ").AppendLine(LocalizationManager.T("lines marked > are the parsed statement; the rest is context only"));
            section.AppendLine();
            section.AppendLine("== " + LocalizationManager.T("parse result") + " ==");
            AppendField(section, LocalizationManager.T("context kind"), report.ContextKind);
            // The caret position field combines the resolved kind with whether a position was
            // resolved and whether the parse tree decided it.
            AppendField(section, LocalizationManager.T("caret position"), report.ResolvedKind + " · " + LocalizationManager.Format("resolved={0}, decided by parse tree={1}", report.PositionResolved, report.PositionDecidedByTree));
            AppendField(section, LocalizationManager.T("enclosing clause"), report.EnclosingClause);
            AppendField(section, LocalizationManager.T("statement kind"), report.StatementKind);
            AppendField(section, LocalizationManager.T("predicate"), report.PredicateState + " / " + report.PredicateDepth + (string.IsNullOrEmpty(report.PredicateOwner) ? string.Empty : " · " + report.PredicateOwner));
            // Prefix and qualifier are wrapped in quotes so an empty value shows as '' instead of
            // nothing.
            AppendField(section, LocalizationManager.T("prefix"), "'" + report.Prefix + "'");
            AppendField(section, LocalizationManager.T("qualifier"), "'" + report.Qualifier + "'");
            AppendField(section, LocalizationManager.T("target object"), DescribeTarget(report.TargetObject, report.Aliases));
            // The table source line appears only when a table source name is set, followed by
            // whether an alias was written for it.
            if (!string.IsNullOrEmpty(report.TableSourceName))
            {
                AppendField(section, LocalizationManager.T("table source"), report.TableSourceName + " · " + LocalizationManager.Format("alias written: {0}", report.TableAliasWritten));
            }

            AppendField(section, LocalizationManager.T("flags"), DescribeFlags(report));
            if (!string.IsNullOrEmpty(report.ExactSnippetPrefix))
            {
                AppendField(section, LocalizationManager.T("exact snippet prefix"), report.ExactSnippetPrefix);
            }

            // Each alias goes on its own indented line, showing its target and the object it
            // resolved to, or a not-found note.
            if (report.Aliases.Count > 0)
            {
                section.Append("  ").Append(LocalizationManager.T("aliases")).AppendLine(":");
                foreach (var alias in report.Aliases)
                {
                    section.Append("    ").AppendLine(DescribeAlias(alias));
                }
            }

            if (report.LocalObjects.Count > 0)
            {
                section.Append("  ").Append(LocalizationManager.T("script objects")).AppendLine(":");
                foreach (var localObject in report.LocalObjects)
                {
                    section.Append("    ")
                           .Append(localObject.Kind).Append(" ").Append(localObject.Name)
                           .Append(" (").Append(LocalizationManager.Format("{0} columns", localObject.Columns)).AppendLine(")");
                }
            }

            if (report.Variables.Count > 0)
            {
                section.Append("  ").Append(LocalizationManager.T("variables")).AppendLine(":");
                foreach (var variable in report.Variables)
                {
                    section.Append("    ").Append(variable.Name).Append(" ").Append(variable.Type).Append(" (").Append(variable.Scope).AppendLine(")");
                }
            }

            if (report.SelectAliases.Count > 0)
            {
                AppendField(section, LocalizationManager.T("select aliases"), string.Join(", ", report.SelectAliases));
            }

            if (report.GroupByColumns.Count > 0)
            {
                AppendField(section, LocalizationManager.T("group by columns"), string.Join(", ", report.GroupByColumns));
            }

            if (report.ReferencedColumns.Count > 0)
            {
                AppendField(section, LocalizationManager.T("referenced columns"), string.Join(", ", report.ReferencedColumns));
            }

            // Each diagnostic is printed as its code, a colon, and its message.
            if (report.Diagnostics.Count > 0)
            {
                section.Append("  ").Append(LocalizationManager.T("parse diagnostics")).AppendLine(":");
                foreach (var diagnostic in report.Diagnostics)
                {
                    section.Append("    ").Append(diagnostic.Code).Append(": ").AppendLine(diagnostic.Message);
                }
            }

            if (report.Checks.Count > 0)
            {
                section.AppendLine();
                section.AppendLine("== " + LocalizationManager.T("coverage check") + " ==");
                foreach (var check in report.Checks)
                {
                    // Each check prints its label and expected/offered values, a [!] tag when
                    // HasGap is set, and then its detail on a further indented line.
                    section.Append("  ").Append(check.Label).Append(": ")
                           .Append(check.Expected).Append(" / ").Append(check.Offered)
                           .Append(check.HasGap ? "  [!]" : string.Empty).AppendLine()
                           .Append("      ").AppendLine(check.Detail);
                }
            }

            return section.ToString().TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Describes the metadata snapshot behind the request: its scopes, origin, counts, revision
        /// and flags, load times, and how many shown rows came from each source. Without a scope
        /// key the snapshot scope reads as not loaded, and a missing origin prints "-".
        /// </summary>
        internal static string BuildDataSourceSection(CompletionDebugReport report)
        {
            if (report == null)
            {
                return string.Empty;
            }

            var section = new System.Text.StringBuilder(1024);
            AppendField(section, LocalizationManager.T("connection scope"), (report.MetadataScope ?? string.Empty).Replace('|', '/'));
            AppendField(section, LocalizationManager.T("snapshot scope"), string.IsNullOrEmpty(report.MetadataScopeKey) ? LocalizationManager.T("(metadata not loaded)") : report.MetadataScopeKey.Replace('|', '/'));
            AppendField(section, LocalizationManager.T("snapshot origin"), string.IsNullOrEmpty(report.MetadataSource) ? "-" : report.MetadataSource);
            AppendField(section, LocalizationManager.T("snapshot contents"), LocalizationManager.Format(
                "{0} objects / {1} columns / {2} parameters / {3} databases / {4} linked servers",
                report.MetadataObjects,
                report.MetadataColumns,
                report.MetadataParameters,
                report.MetadataDatabases,
                report.MetadataLinkedServers));
            AppendField(section, LocalizationManager.T("snapshot version"), LocalizationManager.Format(
                "revision {0} · compatibility level {1} · stale={2} · partial={3}",
                report.MetadataRevision,
                report.MetadataCompatibility,
                report.MetadataStale,
                report.MetadataPartial));
            // Both times go through FormatTime, so a missing value prints "-" and a present one
            // shows as local clock time.
            AppendField(section, LocalizationManager.T("snapshot times"), LocalizationManager.Format("loaded {0} · published {1}", FormatTime(report.MetadataLoadedUtc), FormatTime(report.MetadataPublishedUtc)));
            if (!string.IsNullOrWhiteSpace(report.MetadataError))
            {
                AppendField(section, LocalizationManager.T("snapshot error"), report.MetadataError);
            }

            if (report.SourceDistribution.Count > 0)
            {
                section.Append("  ").Append(LocalizationManager.T("source distribution (shown rows)")).AppendLine(":");
                foreach (var group in report.SourceDistribution)
                {
                    // Counts are left-padded to four characters, so source names line up as long
                    // as each count is below 10000.
                    section.Append("    ").Append(group.Value.ToString(CultureInfo.CurrentCulture).PadLeft(4)).Append("  ").AppendLine(group.Key);
                }
            }

            return section.ToString().TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Starts with the summary of candidates, shown rows, limit and prefix, followed by one
        /// DescribeItem line per reported item. A null report gives an empty string.
        /// </summary>
        internal static string BuildItemsSection(CompletionDebugReport report)
        {
            if (report == null)
            {
                return string.Empty;
            }

            var items = new System.Text.StringBuilder(2048);
            items.Append("  ").AppendLine(LocalizationManager.Format("candidates {0} → shown {1} (limit {2}, prefix '{3}')", report.CandidateCount, report.VisibleCount, report.VisibleLimit, report.Prefix));
            if (report.Items.Count > 0)
            {
                foreach (var item in report.Items)
                {
                    items.AppendLine(DescribeItem(item));
                }

                // When more rows were visible than were recorded, the gap is reported. For
                // example, 50 visible rows with 20 recorded items prints a note about 30 more
                // rows.
                if (report.VisibleCount > report.Items.Count)
                {
                    items.Append("  ").AppendLine(LocalizationManager.Format("… {0} more rows not shown", report.VisibleCount - report.Items.Count));
                }
            }
            else
            {
                // With no items, the Suppress flag decides whether the reason given is a
                // suppressed request or no prefix match. Any SampleCandidates are then listed in
                // the same line format as items.
                items.Append("  ").AppendLine(report.Suppress ? LocalizationManager.T("the request was suppressed (caret in a comment/string or a disabled position)") : LocalizationManager.T("no suggestion matched the current prefix"));
                if (report.SampleCandidates.Count > 0)
                {
                    items.Append("  ").AppendLine(LocalizationManager.T("first candidates before the prefix filter") + ":");
                    foreach (var sample in report.SampleCandidates)
                    {
                        items.AppendLine(DescribeItem(sample));
                    }
                }
            }

            return items.ToString().TrimEnd('\r', '\n');
        }

        internal static string BuildPlainText(CompletionDebugReport report)
        {
            if (report == null)
            {
                return string.Empty;
            }

            // The parse section carries its own headings, while the data source and results
            // sections get theirs here, each after a blank line. A null report returns empty
            // before any heading is written.
            return BuildParseSection(report)
                 + Environment.NewLine + Environment.NewLine
                 + "== " + LocalizationManager.T("data source") + " ==" + Environment.NewLine
                 + BuildDataSourceSection(report)
                 + Environment.NewLine + Environment.NewLine
                 + "== " + LocalizationManager.T("completion results") + " ==" + Environment.NewLine
                 + BuildItemsSection(report);
        }

        /// <summary>
        /// Builds a Markdown version of the report: two instruction lines, a bullet list of request
        /// facts, fenced text blocks for the statement and document, and pipe tables for the parse
        /// result, coverage checks, data source and completion items. A null report gives an empty
        /// string.
        /// </summary>
        internal static string BuildAgentPrompt(CompletionDebugReport report)
        {
            if (report == null)
            {
                return string.Empty;
            }

            var prompt = new System.Text.StringBuilder(6144);
            prompt.AppendLine(LocalizationManager.T("Please analyze this SQL Server T-SQL completion snapshot. The user says the suggestion is unreasonable."));
            prompt.AppendLine(LocalizationManager.T("Explain why the list was produced this way (position, parse result, ranking, data source), which part is wrong, and give a concrete fix. Ask for logs only if the data below is not enough."));
            prompt.AppendLine();
            prompt.AppendLine("# " + LocalizationManager.T("SQL completion debug report"));
            prompt.AppendLine();
            prompt.AppendLine("- " + LocalizationManager.T("time") + ": " + report.TimestampLocal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture));
            prompt.AppendLine("- " + LocalizationManager.T("source") + ": " + report.OriginText + " · " + LocalizationManager.T("trigger") + ": " + (report.ExplicitRequest ? "Ctrl+Space" : "typing"));
            prompt.AppendLine("- " + LocalizationManager.T("elapsed") + ": " + report.ElapsedMilliseconds + " ms");
            if (!string.IsNullOrWhiteSpace(report.Note))
            {
                prompt.AppendLine("- " + LocalizationManager.T("note") + ": " + report.Note);
            }

            prompt.AppendLine("- " + LocalizationManager.T("caret") + ": " + report.CaretLine + ":" + report.CaretColumn + " (0-based line:column), offset in statement " + report.CaretInStatement + "/" + (report.StatementText ?? string.Empty).Length);
            prompt.AppendLine("- " + LocalizationManager.T("document") + ": " + report.DocumentLength + " chars, last line " + report.DocumentLastLine + ":" + report.DocumentLastColumn + ", version " + report.DocumentVersion);
            prompt.AppendLine("- " + LocalizationManager.T("connection") + ": " + (string.IsNullOrWhiteSpace(report.ConnectionName) ? "(none)" : report.ConnectionName));
            prompt.AppendLine("- " + LocalizationManager.T("metadata scope") + ": " + (string.IsNullOrWhiteSpace(report.MetadataScope) ? "(none)" : report.MetadataScope.Replace('|', '/')));
            prompt.AppendLine("- " + LocalizationManager.T("analysis cache") + ": " + (report.AnalysisCacheHit ? LocalizationManager.T("hit (reused parse result)") : LocalizationManager.T("new analysis this request")));
            if (report.SettingsSummary.Count > 0)
            {
                prompt.AppendLine("- " + LocalizationManager.T("settings") + ": " + string.Join(" · ", report.SettingsSummary));
            }

            prompt.AppendLine();
            prompt.AppendLine("## " + LocalizationManager.T("statement and caret"));
            // The query renderings go inside text-fenced blocks, so their pipes, carets and
            // leading spaces are not read as Markdown.
            prompt.AppendLine("```text");
            prompt.AppendLine(RenderStatementWithCaret(report.StatementText, report.CaretInStatement));
            prompt.AppendLine("```");
            prompt.AppendLine();
            prompt.AppendLine("## " + LocalizationManager.T("complete query text"));
            prompt.AppendLine("```text");
            // The prompt uses the 200-line document limit, a tighter window than the 400 lines in
            // the plain-text report.
            prompt.AppendLine(RenderDocumentWithCaret(report.DocumentText, report.CaretInDocument, report.StatementStartInDocument, report.StatementStartInDocument + (report.StatementText ?? string.Empty).Length, MaximumPromptDocumentLines));
            prompt.AppendLine("```");
            prompt.AppendLine(LocalizationManager.T("lines marked > are the parsed statement; the rest is context only"));
            prompt.AppendLine();
            prompt.AppendLine("## " + LocalizationManager.T("parse result"));
            prompt.AppendLine("| " + LocalizationManager.T("item") + " | " + LocalizationManager.T("value") + " |");
            prompt.AppendLine("| --- | --- |");
            // Unlike the plain-text section, every parse row is written even when its value is
            // empty, so this table always has the same set of rows. AppendRow flattens and escapes
            // each value.
            AppendRow(prompt, LocalizationManager.T("context kind"), report.ContextKind);
            AppendRow(prompt, LocalizationManager.T("caret position"), report.ResolvedKind + " (resolved=" + report.PositionResolved + ", tree=" + report.PositionDecidedByTree + ")");
            AppendRow(prompt, LocalizationManager.T("enclosing clause"), report.EnclosingClause);
            AppendRow(prompt, LocalizationManager.T("statement kind"), report.StatementKind);
            AppendRow(prompt, LocalizationManager.T("predicate"), report.PredicateState + " / " + report.PredicateDepth + (string.IsNullOrEmpty(report.PredicateOwner) ? string.Empty : " · " + report.PredicateOwner));
            AppendRow(prompt, LocalizationManager.T("prefix"), "'" + report.Prefix + "'");
            AppendRow(prompt, LocalizationManager.T("qualifier"), "'" + report.Qualifier + "'");
            AppendRow(prompt, LocalizationManager.T("target object"), DescribeTarget(report.TargetObject, report.Aliases));
            AppendRow(prompt, LocalizationManager.T("table source"), report.TableSourceName);
            AppendRow(prompt, LocalizationManager.T("flags"), DescribeFlags(report));
            // Each collection is joined into a single cell, with "; " between entries, so one row
            // holds the whole list.
            AppendRow(prompt, LocalizationManager.T("aliases"), string.Join("; ", report.Aliases.Select(DescribeAlias)));
            AppendRow(prompt, LocalizationManager.T("script objects"), string.Join("; ", report.LocalObjects.Select(l => l.Kind + " " + l.Name + " (" + l.Columns + " cols)")));
            AppendRow(prompt, LocalizationManager.T("variables"), string.Join("; ", report.Variables.Select(v => v.Name + " " + v.Type + " (" + v.Scope + ")")));
            AppendRow(prompt, LocalizationManager.T("select aliases"), string.Join(", ", report.SelectAliases));
            AppendRow(prompt, LocalizationManager.T("group by columns"), string.Join(", ", report.GroupByColumns));
            AppendRow(prompt, LocalizationManager.T("referenced columns"), string.Join(", ", report.ReferencedColumns));
            AppendRow(prompt, LocalizationManager.T("parse diagnostics"), string.Join("; ", report.Diagnostics.Select(d => d.Code + ": " + d.Message)));
            prompt.AppendLine();
            if (report.Checks.Count > 0)
            {
                prompt.AppendLine("## " + LocalizationManager.T("coverage check"));
                prompt.AppendLine("| " + LocalizationManager.T("item") + " | " + LocalizationManager.T("expected") + " | " + LocalizationManager.T("actual") + " | " + LocalizationManager.T("detail") + " |");
                prompt.AppendLine("| --- | --- | --- | --- |");
                foreach (var check in report.Checks)
                {
                    // Every check value passes through Cell, so multi-line details and pipes stay
                    // inside their cell.
                    prompt.Append("| ").Append(Cell(check.Label)).Append(" | ").Append(Cell(check.Expected)).Append(" | ")
                          .Append(Cell(check.Offered)).Append(" | ").Append(Cell(check.Detail)).AppendLine(" |");
                }

                prompt.AppendLine();
            }

            prompt.AppendLine("## " + LocalizationManager.T("data source"));
            prompt.AppendLine("| " + LocalizationManager.T("item") + " | " + LocalizationManager.T("value") + " |");
            prompt.AppendLine("| --- | --- |");
            AppendRow(prompt, LocalizationManager.T("snapshot scope"), string.IsNullOrEmpty(report.MetadataScopeKey) ? "(metadata not loaded)" : report.MetadataScopeKey.Replace('|', '/'));
            AppendRow(prompt, LocalizationManager.T("snapshot origin"), report.MetadataSource);
            AppendRow(prompt, LocalizationManager.T("snapshot contents"), report.MetadataObjects + " objects / " + report.MetadataColumns + " columns / " + report.MetadataParameters + " parameters / " + report.MetadataDatabases + " databases / " + report.MetadataLinkedServers + " linked servers");
            AppendRow(prompt, LocalizationManager.T("snapshot version"), "revision " + report.MetadataRevision + " · compatibility " + report.MetadataCompatibility + " · stale=" + report.MetadataStale + " · partial=" + report.MetadataPartial);
            AppendRow(prompt, LocalizationManager.T("snapshot times"), "loaded " + FormatTime(report.MetadataLoadedUtc) + " · published " + FormatTime(report.MetadataPublishedUtc));
            if (!string.IsNullOrWhiteSpace(report.MetadataError))
            {
                AppendRow(prompt, LocalizationManager.T("snapshot error"), report.MetadataError);
            }

            prompt.AppendLine();
            prompt.AppendLine("## " + LocalizationManager.T("completion results"));
            prompt.AppendLine(LocalizationManager.Format("candidates {0} → shown {1} (limit {2}, prefix '{3}')", report.CandidateCount, report.VisibleCount, report.VisibleLimit, report.Prefix));
            prompt.AppendLine();
            if (report.SourceDistribution.Count > 0)
            {
                prompt.AppendLine("| " + LocalizationManager.T("source") + " | " + LocalizationManager.T("rows") + " |");
                prompt.AppendLine("| --- | --- |");
                foreach (var group in report.SourceDistribution)
                {
                    AppendRow(prompt, group.Key, group.Value.ToString(CultureInfo.CurrentCulture));
                }

                prompt.AppendLine();
            }

            // Falls back to the sample candidates when no items were shown, so the table still has
            // rows when nothing passed the filter. The more-rows note then compares VisibleCount
            // against whichever list was chosen.
            var items = report.Items.Count > 0 ? report.Items : report.SampleCandidates;
            if (items.Count > 0)
            {
                prompt.AppendLine("| # | " + LocalizationManager.T("kind") + " | " + LocalizationManager.T("suggestion") + " | " + LocalizationManager.T("insert text") + " | " + LocalizationManager.T("score") + " | " + LocalizationManager.T("match") + " | " + LocalizationManager.T("source") + " | " + LocalizationManager.T("description") + " |");
                prompt.AppendLine("| --- | --- | --- | --- | --- | --- | --- | --- |");
                foreach (var item in items)
                {
                    // The score cell spells out TotalScore = Score+MatchScore+UsageBoost. Insert
                    // text and description are flattened and cut at 160 characters before Cell
                    // escapes them.
                    prompt.Append("| ").Append(item.Rank).Append(" | ").Append(Cell(item.Kind)).Append(" | ")
                          .Append(Cell(item.DisplayText)).Append(" | ").Append(Cell(OneLine(item.InsertText, 160))).Append(" | ")
                          .Append(item.TotalScore).Append(" = ").Append(item.Score).Append("+").Append(item.MatchScore).Append("+").Append(item.UsageBoost).Append(" | ")
                          .Append(Cell(item.MatchChannel)).Append(" | ").Append(Cell(item.Source)).Append(" | ").Append(Cell(OneLine(item.Description, 160))).AppendLine(" |");
                }

                if (report.VisibleCount > items.Count)
                {
                    prompt.AppendLine(LocalizationManager.Format("({0} more rows not shown)", report.VisibleCount - items.Count));
                }
            }
            else
            {
                prompt.AppendLine(report.Suppress ? LocalizationManager.T("the request was suppressed (caret in a comment/string or a disabled position)") : LocalizationManager.T("no suggestion matched the current prefix"));
            }

            return prompt.ToString().TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Formats one item as a single indented line: the rank left-padded to three characters,
        /// the kind in brackets, the display text, a (system) tag, the score breakdown with its
        /// match channel, the source and the insert text. A non-blank description is added last;
        /// insert text and description are each cut at 120 characters. Rank 7 starts as "    7. [".
        /// </summary>
        private static string DescribeItem(CompletionDebugItem item)
        {
            var line = new System.Text.StringBuilder(160);
            line.Append("  ").Append(item.Rank.ToString(CultureInfo.CurrentCulture).PadLeft(3)).Append(". [").Append(item.Kind).Append("] ").Append(item.DisplayText);
            if (item.IsSystem)
            {
                line.Append(" (system)");
            }

            line.Append("  ").Append(LocalizationManager.Format("total {0} = {1} + {2}({3}) + {4}", item.TotalScore, item.Score, item.MatchScore, item.MatchChannel, item.UsageBoost));
            line.Append("  ").Append(LocalizationManager.T("source")).Append(": ").Append(item.Source);
            line.Append("  ").Append(LocalizationManager.T("insert text")).Append(": ").Append(OneLine(item.InsertText, 120));
            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                line.Append("  ·  ").Append(OneLine(item.Description, 120));
            }

            return line.ToString();
        }

        /// <summary>
        /// Shows the alias, its written target and the resolved object's kind, qualified name and
        /// column count. When Resolved is null it shows a not-found note instead.
        /// </summary>
        private static string DescribeAlias(CompletionDebugAlias alias)
        {
            string resolution = alias.Resolved == null
                                    ? LocalizationManager.T("not found in the metadata snapshot")
                                    : alias.Resolved.Kind + " " + alias.Resolved.QualifiedName + " (" + LocalizationManager.Format("{0} columns", alias.Resolved.Columns.Count) + ")";
            return alias.Alias + " → " + alias.Target + " · " + resolution;
        }

        /// <summary>
        /// Finds the first alias whose Target equals target, ignoring case. If that alias resolved,
        /// the object's kind, qualified name and column count are appended; otherwise the quoted
        /// target stands alone. A blank target returns an empty string.
        /// </summary>
        private static string DescribeTarget(string target, IEnumerable<CompletionDebugAlias> aliases)
        {
            if (string.IsNullOrWhiteSpace(target))
            {
                return string.Empty;
            }

            var resolution = aliases == null
                                 ? null
                                 : aliases.FirstOrDefault(a => string.Equals(a.Target, target, StringComparison.OrdinalIgnoreCase));
            if (resolution != null && resolution.Resolved != null)
            {
                return "'" + target + "' → " + resolution.Resolved.Kind + " " + resolution.Resolved.QualifiedName + " (" + LocalizationManager.Format("{0} columns", resolution.Resolved.Columns.Count) + ")";
            }

            return "'" + target + "'";
        }

        /// <summary>
        /// Collects the names of the set boolean flags in a fixed order and adds the argument index
        /// only when it is nonzero. It always ends with the replacement column, so the result is
        /// never empty.
        /// </summary>
        private static string DescribeFlags(CompletionDebugReport report)
        {
            var flags = new List<string>();
            if (report.Suppress)
            {
                flags.Add("suppress");
            }

            if (report.HasParseErrors)
            {
                flags.Add("parse errors");
            }

            if (report.OmittedSchemaQualifier)
            {
                flags.Add("omitted schema");
            }

            if (report.IsJoinSource)
            {
                flags.Add("join source");
            }

            if (report.IsDataSourceMember)
            {
                flags.Add("data source member");
            }

            if (report.AwaitingJoinPredicate)
            {
                flags.Add("awaiting ON");
            }

            if (report.InsertNeedsLeadingSpace)
            {
                flags.Add("insert needs space");
            }

            if (report.SnippetsEnabled)
            {
                flags.Add("snippets on");
            }

            if (report.ArgumentIndex != 0)
            {
                flags.Add("argument " + report.ArgumentIndex);
            }

            flags.Add("replacement column " + report.ReplacementStartColumn);
            return string.Join(" · ", flags);
        }

        /// <summary>
        /// Writes one indented label: value line. A null value prints as nothing after the colon.
        /// </summary>
        private static void AppendField(System.Text.StringBuilder text, string label, string value)
        {
            text.Append("  ").Append(label).Append(": ").Append(value ?? string.Empty).AppendLine();
        }

        private static void AppendRow(System.Text.StringBuilder text, string label, string value)
        {
            text.Append("| ").Append(Cell(label)).Append(" | ").Append(Cell(value)).AppendLine(" |");
        }

        /// <summary>
        /// Fits a value into one Markdown table cell: OneLine turns line breaks and tabs into
        /// escape text and caps the length at MaximumDocumentLines characters, then pipes are
        /// backslash-escaped so they do not split the cell. Because escaping runs after the cut, a
        /// result can exceed the cap by one character per pipe.
        /// </summary>
        private static string Cell(string value)
        {
            return OneLine(value, MaximumDocumentLines).Replace("|", "\\|");
        }

        /// <summary>
        /// "\r\n" is replaced first, so a Windows line break becomes one \n escape instead of two.
        /// With maximum 5, "abcdefg" becomes "abcde…". A maximum of zero or less turns the cut off,
        /// and null or empty input returns an empty string.
        /// </summary>
        internal static string OneLine(string value, int maximum)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            string flattened = value.Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n").Replace("\t", "\\t");
            if (maximum > 0 && flattened.Length > maximum)
            {
                flattened = flattened.Substring(0, maximum) + "…";
            }

            return flattened;
        }

        /// <summary>
        /// A missing time prints "-". A present value is converted with ToLocalTime, which treats a
        /// value of Unspecified kind as UTC and leaves a Local value unchanged, and is then shown
        /// as 24-hour clock time.
        /// </summary>
        private static string FormatTime(DateTime? valueUtc)
        {
            if (!valueUtc.HasValue)
            {
                return "-";
            }

            var value = valueUtc.Value;
            value = value.ToLocalTime();
            return value.ToString("HH:mm:ss", CultureInfo.CurrentCulture);
        }
    }
}
