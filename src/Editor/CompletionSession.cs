using System;
using System.Collections.Generic;
using System.Diagnostics;
using MSSQLTool.Completion;
using MSSQLTool.Model;

namespace MSSQLTool.Editor
{
    /// <summary>
    /// The completion list of one SQL view, over its IEditorHost: which keys open it, what it
    /// lists, how typing refilters it and what the commit key writes. The command filter passes
    /// the keys in and CompletionPopup paints Items; neither decides anything.
    /// </summary>
    internal sealed class CompletionSession
    {
        /// <summary>Items the popup shows at once; PageUp and PageDown move by this many.</summary>
        internal const int PageRows = 10;

        private readonly IEditorHost host;
        private List<CompletionItem> candidates;

        internal CompletionSession(IEditorHost host)
        {
            this.host = host;
        }

        /// <summary>Raised when the list opens, refilters, moves its selection or closes.</summary>
        internal event Action Changed;

        internal CompletionContext Context { get; private set; }

        /// <summary>The matching items, best first, at most maximumItems; null while closed.</summary>
        internal List<CompletionItem> Items { get; private set; }

        internal int Selected { get; private set; }

        internal bool IsOpen => Items != null;

        /// <summary>
        /// Works the list out at the caret as CompletionDebugCapture does and opens it, published to
        /// the debug window and the completion log. False, with nothing open, where the context is
        /// suppressed or nothing matches.
        /// </summary>
        internal bool Open(bool explicitRequest, ScriptFactoryAccess.ConnectionInfo connection, MetadataSnapshot metadata)
        {
            Close();
            string text; int line, column;
            if (!host.TryReadAllText(out text) || !host.TryGetCaret(out line, out column)) return false;
            var watch = Stopwatch.StartNew();
            CompletionContext context = CompletionDebugCapture.Analyze(text, line, column, connection, explicitRequest);
            if (context == null) return false;
            if (context.Suppress)
            {
                Report(CompletionDebugOrigin.Suppressed, context, new List<CompletionItem>(), new List<CompletionItem>(), metadata, watch, text, line, column, connection);
                return false;
            }
            List<CompletionItem> all = SqlLanguageService.Instance.Complete(context, metadata);
            List<CompletionItem> items = SqlLanguageService.Instance.Filter(all, context.Prefix, explicitRequest);
            if (items.Count == 0) return false;
            Context = context; candidates = all; Items = items; Selected = 0;
            Report(explicitRequest ? CompletionDebugOrigin.Manual : CompletionDebugOrigin.Automatic, context, all, items, metadata, watch, text, line, column, connection);
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// A list shown, or a request the context suppressed, goes to the debug window that follows
        /// and to the completion log.
        /// </summary>
        private static void Report(CompletionDebugOrigin origin, CompletionContext context, List<CompletionItem> all, List<CompletionItem> items,
            MetadataSnapshot metadata, Stopwatch watch, string text, int line, int column, ScriptFactoryAccess.ConnectionInfo connection)
        {
            // The report is built only for a debug window that follows.
            if (CompletionDebugStore.HasSubscribers)
            {
                int lastLine, lastColumn;
                TextPositions.ToLineColumn(text, text.Length, out lastLine, out lastColumn);
                CompletionDebugStore.Publish(CompletionDebugReport.Create(origin, context, all, items, metadata,
                    LocalizationManager.T(origin == CompletionDebugOrigin.Suppressed ? "the context suppresses completion" : "shown in the completion popup"), watch.ElapsedMilliseconds, line, column,
                    text.Length, lastLine, lastColumn, -1, connection == null ? string.Empty : connection.DisplayName,
                    context.IsExplicitRequest));
            }
            if (RuntimeLog.Enabled && ModuleLogSettings.IsEnabled(LogModule.Completion))
                CompletionTrace.Write("popup " + origin + " " + CompletionTrace.Describe(context) + " " + CompletionTrace.DescribeItems(items));
        }

        /// <summary>
        /// After a character was typed: a name character refilters an open list, any other closes
        /// it. True when the character asks for a list once the delay passes: a letter, _, @, #
        /// or . typed while no list is open.
        /// </summary>
        internal bool AfterTyped(char typed)
        {
            if (IsOpen && (char.IsLetterOrDigit(typed) || "_@#$".IndexOf(typed) >= 0))
            {
                Refilter();
                return false;
            }
            Close();
            return char.IsLetter(typed) || "_@#.".IndexOf(typed) >= 0;
        }

        /// <summary>
        /// Filters the candidates again on the word typed so far, from ReplacementStartColumn to
        /// the caret. Closes when the caret left that word's line, went before it, or nothing matches.
        /// </summary>
        internal void Refilter()
        {
            if (!IsOpen) return;
            string text; int line, column;
            int start = Context.ReplacementStartColumn;
            if (!host.TryGetCaret(out line, out column) || line != Context.CaretLine || column < start
                || !host.TryGetLineText(line, out text) || column > text.Length)
            {
                Close();
                return;
            }
            Items = SqlLanguageService.Instance.Filter(candidates, text.Substring(start, column - start), Context.IsExplicitRequest);
            if (Items.Count == 0) Close();
            else Select(0);
        }

        /// <summary>
        /// A key pressed while the list is open, named as the settings window names the commit key
        /// ("Tab", "Enter") or "Escape", "Up", "Down", "PageUp", "PageDown". True when the list
        /// took the key.
        /// </summary>
        internal bool HandleKey(string key)
        {
            if (!IsOpen) return false;
            if (string.Equals(key, SettingsManager.GetSqlCompletionSettings().completionCommitKey, StringComparison.OrdinalIgnoreCase))
            {
                Commit();
                return true;
            }
            switch (key)
            {
                case "Escape": Close(); return true;
                case "Up": Select(Selected - 1); return true;
                case "Down": Select(Selected + 1); return true;
                case "PageUp": Select(Selected - PageRows); return true;
                case "PageDown": Select(Selected + PageRows); return true;
                default: return false;
            }
        }

        internal void Select(int index)
        {
            if (!IsOpen) return;
            Selected = Math.Max(0, Math.Min(Items.Count - 1, index));
            Changed?.Invoke();
        }

        /// <summary>
        /// Replaces the typed word, from ReplacementStartColumn to the caret, with the selected
        /// item's InsertText (after a space where the context asks for one) as one edit, counts the
        /// use for the recent-use ranking and closes.
        /// </summary>
        internal void Commit()
        {
            if (!IsOpen) return;
            CompletionContext context = Context;
            CompletionItem item = Items[Selected];
            int line, column;
            if (host.TryGetCaret(out line, out column)
                && host.TryReplace(line, context.ReplacementStartColumn, line, column,
                    (context.InsertNeedsLeadingSpace ? " " : string.Empty) + item.InsertText, LocalizationManager.T("Complete word")))
                CompletionUsageStore.Record(context.MetadataScope, item);
            Close();
        }

        internal void Close()
        {
            if (!IsOpen) return;
            Items = null;
            candidates = null;
            Changed?.Invoke();
        }
    }
}
