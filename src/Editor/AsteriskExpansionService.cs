using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using MSSQLTool.Analysis;
using MSSQLTool.Completion;
using MSSQLTool.Helper;
using MSSQLTool.Model;

namespace MSSQLTool.Editor
{
    /// <summary>
    /// Expands the SELECT * (or t.*) at the caret into the column list of the tables in scope,
    /// from the connection's metadata snapshot. The star is found the way the select-star rule
    /// reports it, so the fix acts on exactly what the finding marks.
    /// </summary>
    internal static class AsteriskExpansionService
    {
        private static readonly TimeSpan MetadataTimeout = TimeSpan.FromSeconds(5);

        public static bool TryExpand(IVsTextView view)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (view == null) return false;
            try
            {
                ScriptFactoryAccess.ConnectionInfo connection = ScriptFactoryAccess.GetCurrentConnectionInfo(false, false);
                if (connection == null) return false;
                MetadataSnapshot metadata;
                if (!SqlMetadataCache.TryGetCached(connection, out metadata))
                    metadata = ThreadHelper.JoinableTaskFactory.Run(() => SqlMetadataCache.GetAsync(connection, CancellationToken.None, MetadataTimeout));
                using (IEditorHost host = EditorHostFactory.Create(view))
                    return TryExpand(host, metadata);
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not expand SELECT *.");
                return false;
            }
        }

        /// <summary>
        /// Replaces the star at the host's caret by the columns; false, with the text unchanged,
        /// when there is no star there or a table in scope has no known columns.
        /// </summary>
        internal static bool TryExpand(IEditorHost host, MetadataSnapshot metadata)
        {
            string text;
            int line, column;
            if (metadata == null || !host.TryReadAllText(out text) || !host.TryGetCaret(out line, out column)) return false;
            int caret = TextPositions.ToOffset(text, line, column);

            SqlDocumentModel model = SqlDocumentModel.Get(text);
            SqlStatementRange statement = model.StatementAt(caret);
            if (statement == null) return false;
            var context = new RuleContext { Text = model.Text, Tokens = model.Tokens, Statement = statement, Model = model };
            AnalysisRules.Run("select-star", context);
            AnalysisDiagnostic star = context.Diagnostics.FirstOrDefault(d => caret >= d.Start && caret <= d.End);
            if (star == null) return false;

            SqlScopeTree scope = model.ScopeOf(statement);
            string starText = text.Substring(star.Start, star.Length);
            int dot = starText.LastIndexOf('.');
            string qualifier = dot < 0 ? null : starText.Substring(0, dot).Trim();
            List<SqlSource> sources = qualifier == null
                ? scope.ReferenceSourcesAt(star.Start).ToList()
                : new List<SqlSource> { scope.Resolve(SqlTokenizer.Unquote(qualifier), star.Start) };
            if (sources.Count == 0 || sources.Any(s => s == null || s.IsDerived)) return false;

            var columns = new List<string>();
            foreach (SqlSource source in sources)
            {
                string normalized = DatabaseIdentifier.NormalizeSqlServer(source.ObjectName);
                DatabaseObjectMetadata item = metadata.GetIndex().Find(normalized,
                    (o, t) => SqlCompletionAnalyzer.ObjectMatches(o.QualifiedName, t) || SqlCompletionAnalyzer.ObjectMatches(o.Name, t));
                if (item == null || item.Columns.Count == 0) return false;
                // Columns are qualified when the star was, or when more than one table is in scope.
                string prefix = qualifier ?? (sources.Count > 1 ? Quote(source.DisplayName.Split('.').Last()) : null);
                columns.AddRange(item.Columns.OrderBy(c => c.Ordinal).Select(c => prefix == null ? Quote(c.Name) : prefix + "." + Quote(c.Name)));
            }

            TextPositions.ToLineColumn(text, star.Start, out int startLine, out int startColumn);
            TextPositions.ToLineColumn(text, star.End, out int endLine, out int endColumn);
            return host.TryReplace(startLine, startColumn, endLine, endColumn, string.Join(", ", columns), LocalizationManager.T("Expand SELECT *"));
        }

        private static string Quote(string name)
        {
            return SqlRenameService.NeedsQuoting(name) || SqlTokenizer.IsKeyword(name) ? "[" + name.Replace("]", "]]") + "]" : name;
        }
    }
}
