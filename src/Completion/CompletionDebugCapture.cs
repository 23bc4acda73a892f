/*
 * Builds a completion debug report from the active editor without opening the popup. It reads the
 * document text and caret, works out the caret's completion context on a worker thread, loads the
 * connection's metadata with a bounded wait, and then builds and filters candidates from both.
 * Every step that cannot read the view or its buffer ends the capture with null or with empty
 * values rather than throwing, while cancellation is passed on to the caller.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using MSSQLTool.Editor.Vs2022;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
namespace MSSQLTool.Completion
{
    internal static class CompletionDebugCapture
    {
        /// <summary>
        /// The last active view counts even without focus, since Refresh gives the focus to the
        /// tool window. Null when no view is active or the lookup fails.
        /// </summary>
        internal static IVsTextView GetActiveView() => MSSQLTool.Editor.ActiveEditorLocator.GetActiveView(false);
        internal static async Task<CompletionDebugReport> CaptureAsync(
            IVsTextView view, CompletionDebugOrigin origin, CancellationToken token)
        {
            // A missing view or an unreadable document yields null, not a partial report.
            if (view == null) return null;
            string text; int line, column, lastLine, lastColumn;
            if (!TryReadDocument(view, out text, out line, out column,
                                 out lastLine, out lastColumn))
                return null;
            var connection = ScriptFactoryAccess.GetCurrentConnectionInfo(false, true);
            // The stopwatch covers both the context analysis and the metadata wait, so analysisMs
            // includes up to five seconds spent loading metadata.
            var watch = Stopwatch.StartNew();
            CompletionContext context = await Task.Run(
                () => Analyze(text, line, column, connection, true), token).ConfigureAwait(false);
            MetadataSnapshot metadata = await GetMetadataAsync(connection, token).ConfigureAwait(false);
            long analysisMs = watch.ElapsedMilliseconds;

            // Both lists are assigned inside the worker delegate and are read only after it has
            // been awaited.
            List<CompletionItem> candidates = null, visible = null;
            // A suppressed or missing context skips candidate building, and the report then
            // carries two empty lists.
            if (context != null && !context.Suppress)
            {
                await Task.Run(() =>
                {
                    candidates = SqlCompletionAnalyzer.BuildCandidates(context, metadata, null);
                    visible = SqlCompletionAnalyzer.FilterCandidates(
                        candidates, context.Prefix, true);
                }, token).ConfigureAwait(false);
            }
            candidates = candidates ?? new List<CompletionItem>();
            visible = visible ?? new List<CompletionItem>();
            // The token passed to Task.Run only stops work that has not yet started, so this check
            // keeps a capture cancelled mid-way from returning a report.
            token.ThrowIfCancellationRequested();
            return CompletionDebugReport.Create(origin, context, candidates, visible,
                metadata,
                LocalizationManager.T("captured from the active editor without opening the popup"),
                analysisMs, line, column, text.Length, lastLine, lastColumn,
                TryGetVersion(view),
                connection == null ? string.Empty : connection.DisplayName,
                true);
        }
        /// <summary>
        /// The caret's context, as the capture and the completion popup work it out: the
        /// statement around the caret, the objects the script creates before it and the variables
        /// its batch declares before it, analysed at the compatibility level of the connection's
        /// cached snapshot and stamped with the caret and the connection's scope.
        /// </summary>
        internal static CompletionContext Analyze(string text, int line, int column,
            ScriptFactoryAccess.ConnectionInfo connection, bool explicitRequest)
        {
            int caret = OffsetOf(text, line, column);
            SqlStatementWindow window = SqlStatementWindow.Find(text, caret);
            // The scope has the form "server|database", and is empty without a connection.
            string scope = connection == null ? string.Empty :
                connection.ServerName + "|" + connection.Database;
            // The analysis reads only an already cached snapshot and never waits for a load, so
            // without one it falls back to level 170.
            int compatibility = 170;
            MetadataSnapshot cached;
            if (connection != null && SqlMetadataCache.TryGetCached(connection, out cached)
                && cached.CompatibilityLevel > 0)
                compatibility = cached.CompatibilityLevel;
            // Session-local objects come only from text before the statement's start, and Math.Min
            // keeps Substring in range if the window start exceeds the text.
            var locals = SqlCompletionAnalyzer.CollectSessionLocalObjects(
                text.Substring(0, Math.Min(window.Start, text.Length)), 0, null, -1);
            // Declared variables are gathered from the batch start up to the statement start, and
            // the list is empty when the statement opens the batch.
            var variables = window.BatchStart < window.Start
                ? SqlCompletionAnalyzer.CollectDeclaredVariables(
                    text.Substring(window.BatchStart, window.Start - window.BatchStart))
                : new List<DeclaredVariableInfo>();
            var result = SqlCompletionAnalyzer.Analyze(
                window.BeforeCaret, window.CaretColumn, window.AfterCaret,
                locals, compatibility, variables, null);
            if (result != null)
            {
                // Stamped here so the report carries the caret and scope that were actually
                // analysed.
                result.IsExplicitRequest = explicitRequest; result.MetadataScope = scope;
                result.CaretLine = line; result.CaretColumn = column;
            }
            return result;
        }
        /// <summary>
        /// The connection's snapshot, waiting up to five seconds for a load; MetadataSnapshot.Empty
        /// without a connection or snapshot. Cancellation propagates, any other failure gives Empty.
        /// </summary>
        internal static async Task<MetadataSnapshot> GetMetadataAsync(
            ScriptFactoryAccess.ConnectionInfo connection, CancellationToken token)
        {
            MetadataSnapshot metadata = null;
            try
            {
                if (connection != null)
                    metadata = await SqlMetadataCache.GetAsync(connection, token,
                        TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* evidence can be captured with empty metadata */ }
            return metadata ?? MetadataSnapshot.Empty;
        }
        /// <summary>
        /// Returns the editor snapshot's version number, or -1 when no snapshot can be obtained or
        /// the lookup throws.
        /// </summary>
        private static int TryGetVersion(IVsTextView view)
        {
            try
            {
                ITextSnapshot snapshot;
                if (SqlEditorServices.TryGetSnapshot(view, out snapshot))
                    return snapshot.Version.VersionNumber;
            }
            catch (Exception) { }
            return -1;
        }
        private static bool TryReadDocument(IVsTextView view, out string text,
            out int line, out int column, out int lastLine, out int lastColumn)
        {
            // The out values are set first so that every early false return leaves them defined.
            text = null; line = column = lastLine = lastColumn = 0;
            if (view == null) return false;
            try
            {
                ITextSnapshot snapshot;
                // The ITextSnapshot path is tried first; the IVsTextLines buffer below is the
                // fallback when no snapshot is available.
                if (SqlEditorServices.TryGetSnapshot(view, out snapshot))
                {
                    if (view.GetCaretPos(out line, out column) != VSConstants.S_OK)
                        return false;
                    text = snapshot.GetText();
                    // lastColumn is the length of the last line without its line break, so
                    // (lastLine, lastColumn) marks the end of the document.
                    lastLine = Math.Max(0, snapshot.LineCount - 1);
                    lastColumn = snapshot.GetLineFromLineNumber(lastLine).Length;
                    return true;
                }
                IVsTextLines buffer;
                if (view.GetBuffer(out buffer) != VSConstants.S_OK) return false;
                if (view.GetCaretPos(out line, out column) != VSConstants.S_OK)
                    return false;
                if (buffer.GetLastLineIndex(out lastLine, out lastColumn)
                    != VSConstants.S_OK) return false;
                // The whole buffer is read from (0, 0) to the last line's end.
                return buffer.GetLineText(0, 0, lastLine, lastColumn, out text)
                    == VSConstants.S_OK;
            }
            catch (Exception) { return false; }
        }
        private static int OffsetOf(string text, int line, int column)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int offset = 0;
            // Only '\n' is counted, so "\r\n" endings also work, because the column is measured
            // from just after the '\n'.
            for (int i = 0; i < line && offset < text.Length; i++)
            {
                int next = text.IndexOf('\n', offset);
                // A line past the last line break maps to the end of the text.
                if (next < 0) return text.Length;
                offset = next + 1;
            }
            // The column is clamped to the text length but not to the line's end, so a large
            // column can run on into the following lines.
            return Math.Min(text.Length, offset + Math.Max(0, column));
        }
    }
}
