/*
 * Supplies Quick Info tooltips for a SQL object name under the pointer. Depending on the name, it
 * shows function usage notes, text built from the statement's scope and cached metadata, or a
 * preview resolved through the current connection. GetQuickInfoItemAsync finds the name in the
 * current snapshot, then switches to the main thread to confirm that the active view still shows
 * this buffer unchanged and to read the connection. After that it returns to the thread pool for
 * the lookups. CreateItemAsync switches back to the main thread, drops the result if the buffer
 * has changed, and wraps the text in a read-only scrollable text box. Any exception yields no
 * tooltip.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using MSSQLTool.Completion;
using MSSQLTool.Model;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using ITextBuffer = Microsoft.VisualStudio.Text.ITextBuffer;
using SnapshotPoint = Microsoft.VisualStudio.Text.SnapshotPoint;
using SpanTrackingMode = Microsoft.VisualStudio.Text.SpanTrackingMode;

namespace MSSQLTool.Editor.Vs2022
{
    internal sealed class SqlObjectPreviewQuickInfoSource : IAsyncQuickInfoSource
    {
        private readonly ITextBuffer buffer;

        public SqlObjectPreviewQuickInfoSource(ITextBuffer buffer)
        {
            this.buffer = buffer;
        }

        public async Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
        {
            try
            {
                if (session == null || buffer == null || cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                ITextSnapshot snapshot = buffer.CurrentSnapshot;
                SnapshotPoint? triggerPoint = session.GetTriggerPoint(snapshot);
                if (!triggerPoint.HasValue) return null;

                string text = snapshot.GetText();
                SqlDocumentModel model = SqlDocumentModel.Get(text);
                SqlObjectName reference;
                if (!SqlObjectNameFinder.TryFind(text, triggerPoint.Value.Position, model.Tokens, out reference, true) ||
                    !SqlObjectPreviewService.CanPreview(reference)) return null;

                int clickStart = reference.Start;

                // Skips comment tokens after the name, so a name followed by a comment and then
                // "(" is still treated as a call.
                int nextToken = reference.NextTokenIndex;
                while (nextToken < model.Tokens.Count && model.Tokens[nextToken].IsComment) nextToken++;
                // This check runs before the keyword test, so a keyword-named function that has
                // usage notes still shows them; other keywords get no tooltip.
                if (reference.Qualifier == null && nextToken < model.Tokens.Count && model.Tokens[nextToken].Text == "(" &&
                    SqlCompletionAnalyzer.HasUsageNotes(reference.Text)) return await CreateItemAsync(snapshot, reference, SqlCompletionAnalyzer.FunctionDocumentation(reference.Name), cancellationToken);
                if (SqlTokenizer.IsKeyword(reference.Text)) return null;
                SqlStatementRange statement = model.StatementAt(clickStart);
                // When no statement contains the click, the tree stays null and is passed on as
                // such.
                SqlScopeTree tree = statement == null ? null : model.ScopeOf(statement);

                // Reading the active view and the connection requires the UI thread; a cancelled
                // token makes the switch throw, and the catch turns that into null.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
                IWpfTextView view;
                // Stops if another view is active or the buffer was edited since the snapshot was
                // taken, because token positions would no longer match.
                if (!SqlEditorServices.TryGetTextView(ActiveEditorLocator.GetActiveView(false), out view) || view.TextBuffer != buffer || snapshot != buffer.CurrentSnapshot) return null;
                ScriptFactoryAccess.ConnectionInfo connection = ScriptFactoryAccess.GetCurrentConnectionInfo(false, false);

                // Leaves the UI thread for the lookups that follow.
                await TaskScheduler.Default;
                MetadataSnapshot metadata = null;
                // Only already-cached metadata is used here; without a connection, metadata stays
                // null.
                if (connection != null) SqlMetadataCache.TryGetCached(connection, out metadata);

                string referenceText = SqlObjectPreviewService.BuildReferenceText(tree, reference, triggerPoint.Value.Position, metadata);
                // Text built from scope and metadata takes precedence. The server is queried only
                // when that yields nothing and the name is not a local reference.
                if (referenceText != null) return await CreateItemAsync(snapshot, reference, referenceText, cancellationToken);
                if (SqlObjectNameFinder.IsLocalReference(text, clickStart, reference)) return null;
                // ConfigureAwait(false) keeps the continuation off the UI thread; CreateItemAsync
                // switches back itself.
                SqlObjectPreview preview = await SqlObjectPreviewService.ResolveAsync(reference, connection, cancellationToken).ConfigureAwait(false);
                return await CreateItemAsync(snapshot, reference, SqlObjectPreviewService.BuildText(preview), cancellationToken);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task<QuickInfoItem> CreateItemAsync(ITextSnapshot snapshot, SqlObjectName name, string text, CancellationToken token)
        {
            // Empty or whitespace text means no tooltip, without switching threads.
            if (string.IsNullOrWhiteSpace(text)) return null;
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);
            ITextSnapshot current = buffer.CurrentSnapshot;
            // The span is built on the captured snapshot, so it is valid only if the buffer is
            // still unchanged.
            if (token.IsCancellationRequested || snapshot != current) return null;
            // EdgeInclusive lets the span grow when text is typed at either edge of the name.
            return new QuickInfoItem(snapshot.CreateTrackingSpan(name.Start, name.Length, SpanTrackingMode.EdgeInclusive),
                new SqlObjectPreviewTextBox(text));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A TextBox lets the user select and scroll the preview; the interactive interface tells the
    /// session when the pointer is over it.
    /// </summary>
    internal sealed class SqlObjectPreviewTextBox : System.Windows.Controls.TextBox, IInteractiveQuickInfoContent
    {
        public SqlObjectPreviewTextBox(string text)
        {
            Text = text;
            IsReadOnly = true;
            TextWrapping = System.Windows.TextWrapping.NoWrap;
            MaxWidth = 720;
            MaxHeight = 320;
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            FontFamily = new System.Windows.Media.FontFamily("Consolas");
            BorderThickness = new System.Windows.Thickness(0);
            Padding = new System.Windows.Thickness(4);
            Background = System.Windows.Media.Brushes.Transparent;
            // A resource reference keeps the foreground following theme changes while the box is
            // shown.
            SetResourceReference(ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolTipTextBrushKey);
        }

        /// <summary>
        /// Counts mouse capture as well, so dragging a scrollbar outside the box does not close the
        /// tooltip.
        /// </summary>
        public bool IsMouseOverAggregated { get { return IsMouseOver || IsMouseCaptureWithin; } }
        /// <summary>
        /// The box never forces the tooltip to stay open; only pointer presence does.
        /// </summary>
        public bool KeepQuickInfoOpen { get { return false; } }
    }
}
