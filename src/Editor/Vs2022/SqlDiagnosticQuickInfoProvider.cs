/*
 * Registers a quick info provider for the SQL content types that shows the analysis diagnostic
 * under the mouse pointer. The provider builds one source per text buffer, reporting and returning
 * null if that construction throws. The source reads a DiagnosticSnapshot cached in the buffer's
 * property bag under SqlDiagnosticsTagger.SnapshotKey and answers only while that cache belongs to
 * the buffer's current snapshot. It picks the first diagnostic whose range holds the trigger point
 * and formats its severity, rule title, message, rule description and a quick-fix hint.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using MSSQLTool.Analysis;

namespace MSSQLTool.Editor.Vs2022
{
    [Export(typeof(IAsyncQuickInfoSourceProvider))]
    [ContentType("SQL Server Tools")]
    [ContentType("SQL")]
    [Name("MSSQLTool diagnostic quick info")]
    [Order(Before = "default")]
    public sealed class SqlDiagnosticQuickInfoProvider : IAsyncQuickInfoSourceProvider
    {
        public IAsyncQuickInfoSource TryCreateQuickInfoSource(ITextBuffer buffer)
        {
            try
            {
                return new SqlDiagnosticQuickInfoSource(buffer);
            }
            catch (Exception error)
            {
                FeatureDiagnostics.Report("SQL Quick Info", "The quick info source could not be created", error);
                return null;
            }
        }
    }

    internal sealed class SqlDiagnosticQuickInfoSource : IAsyncQuickInfoSource
    {
        private readonly ITextBuffer buffer;

        public SqlDiagnosticQuickInfoSource(ITextBuffer buffer)
        {
            this.buffer = buffer;
        }

        public Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
        {
            try
            {
                // A cancelled request or a missing session or buffer gives a null item, which
                // shows no tooltip.
                if (session == null || buffer == null || cancellationToken.IsCancellationRequested)
                {
                    return Task.FromResult<QuickInfoItem>(null);
                }

                ITextSnapshot snapshot = buffer.CurrentSnapshot;
                SnapshotPoint? trigger = session.GetTriggerPoint(snapshot);
                if (!trigger.HasValue)
                {
                    return Task.FromResult<QuickInfoItem>(null);
                }

                DiagnosticSnapshot cached;
                if (!buffer.Properties.TryGetProperty(SqlDiagnosticsTagger.SnapshotKey, out cached) || cached == null)
                {
                    return Task.FromResult<QuickInfoItem>(null);
                }
                // Diagnostics computed for an older snapshot carry offsets that may no longer
                // match the text, so nothing is shown until the cache is rebuilt for the current
                // snapshot.
                if (!ReferenceEquals(cached.Snapshot, snapshot) || cached.Diagnostics == null || cached.Diagnostics.Count == 0)
                {
                    return Task.FromResult<QuickInfoItem>(null);
                }

                AnalysisSettings settings = cached.Settings;
                if (settings == null)
                {
                    return Task.FromResult<QuickInfoItem>(null);
                }
                if (!settings.showHover)
                {
                    return Task.FromResult<QuickInfoItem>(null);
                }

                AnalysisDiagnostic found = null;
                foreach (AnalysisDiagnostic item in cached.Diagnostics)
                {
                    // When Info squiggles are hidden, Info diagnostics are skipped so that
                    // hovering never reveals an item with no visible squiggle.
                    if (item.Severity == AnalysisSeverity.Info && !settings.showInfoSquiggles)
                    {
                        continue;
                    }
                    // End is inclusive, so the position just after the last character still
                    // matches; with overlapping ranges, the first in list order wins.
                    if (trigger.Value.Position >= item.Start && trigger.Value.Position <= item.End)
                    {
                        found = item;
                        break;
                    }
                }
                if (found == null)
                {
                    return Task.FromResult<QuickInfoItem>(null);
                }

                // Clamping keeps the span inside the snapshot: with length 10, Start 8 and End 15,
                // start is 8 and length is min(7, 2) = 2; a zero-width diagnostic with Start = End
                // = 5 gets length 1.
                int start = Math.Max(0, Math.Min(found.Start, snapshot.Length));
                int length = Math.Max(1, Math.Min(found.End - found.Start, snapshot.Length - start));
                // An EdgeInclusive tracking span grows when text is typed at either edge.
                return Task.FromResult(new QuickInfoItem(snapshot.CreateTrackingSpan(start, length, SpanTrackingMode.EdgeInclusive), BuildText(found)));
            }
            catch (Exception)
            {
                // Any failure yields no tooltip instead of an exception reaching the editor.
                return Task.FromResult<QuickInfoItem>(null);
            }
        }

        private static string BuildText(AnalysisDiagnostic diagnostic)
        {
            string severity = diagnostic.Severity == AnalysisSeverity.Error
                ? LocalizationManager.T("Error")
                : diagnostic.Severity == AnalysisSeverity.Warning ? LocalizationManager.T("Warning") : LocalizationManager.T("Info");
            RuleDefinition rule = RuleCatalog.Find(diagnostic.RuleId);
            // The description's language follows LocalizationManager.IsChinese; a rule missing
            // from the catalog gives null, and the description is then left out.
            var body = rule == null ? null : LocalizationManager.IsChinese ? rule.DescriptionZh : rule.DescriptionEn;
            var text = severity + " · " + AnalysisResultsBroker.RuleTitle(diagnostic.RuleId) + Environment.NewLine + diagnostic.Message;
            if (!string.IsNullOrWhiteSpace(body)) text += Environment.NewLine + Environment.NewLine + body;
            // The select-star rule never gets the Ctrl+. hint, even when QuickFixService reports
            // that it can be fixed.
            if (QuickFixService.CanFix(diagnostic) && !string.Equals(diagnostic.RuleId, "select-star", StringComparison.OrdinalIgnoreCase))
            {
                text += Environment.NewLine + Environment.NewLine + LocalizationManager.T("Ctrl+. applies this fix.");
            }
            return text;
        }

        public void Dispose()
        {
        }
    }
}
