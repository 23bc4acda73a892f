using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using MSSQLTool.Editor;
using MSSQLTool.Model;

namespace MSSQLTool.Rendering
{
    /// <summary>
    /// What the Rename and Qualify object names commands do in the active editor: read its text
    /// and caret, ask for the name, plan the edits with SqlRenameService or SqlQualifyService and
    /// apply them as one undo step. Each returns the line for the status bar, or null when the
    /// prompt was cancelled or the editor could not be read.
    /// </summary>
    internal static class EditorRefactoring
    {
        /// <summary>
        /// Renames the name at the caret within its statement (a variable within its batch).
        /// <paramref name="ask"/> shows the prompt with the current name; null or blank cancels.
        /// </summary>
        public static string Rename(IEditorHost host, IVsTextLines lines, Func<string, string> ask)
        {
            if (!TryRead(host, out string text, out int offset)) return null;
            SqlToken token = SqlTokenizer.TokenAt(SqlDocumentModel.Get(text).Tokens, offset, false);
            string answer = ask(token != null && token.Kind == SqlTokenKind.Identifier ? SqlTokenizer.Unquote(token) : string.Empty);
            if (string.IsNullOrWhiteSpace(answer)) return null;
            SqlRenamePlan plan = SqlRenameService.Build(text, offset, answer, false);
            if (!plan.Success) return LocalizationManager.T(plan.Error);
            return Apply(host, lines, text, plan.Changes, LocalizationManager.T("Rename"))
                ? LocalizationManager.Format("Renamed {0} to {1} in {2} places.", plan.OldName, plan.NewName, plan.Changes.Count)
                : LocalizationManager.T("The edit could not be applied.");
        }

        /// <summary>
        /// Puts the schema <paramref name="ask"/> returns (offered: dbo) before every unqualified
        /// table name of the document.
        /// </summary>
        public static string Qualify(IEditorHost host, IVsTextLines lines, Func<string, string> ask)
        {
            if (!TryRead(host, out string text, out _)) return null;
            string schema = ask("dbo");
            if (string.IsNullOrWhiteSpace(schema)) return null;
            SqlQualifyPlan plan = SqlQualifyService.Build(text, schema);
            if (!plan.Success) return LocalizationManager.T(plan.Error);
            return Apply(host, lines, text, plan.Changes, LocalizationManager.T("Qualify object names"))
                ? LocalizationManager.Format("Added schema {0} to {1} object names.", plan.Schema, plan.Count)
                : LocalizationManager.T("The edit could not be applied.");
        }

        /// <summary>The caret offset is 0 when the caret cannot be read.</summary>
        private static bool TryRead(IEditorHost host, out string text, out int offset)
        {
            offset = 0;
            if (host == null || !host.TryReadAllText(out text) || string.IsNullOrEmpty(text))
            {
                text = null;
                return false;
            }
            if (host.TryGetCaret(out int line, out int column))
                offset = TextPositions.ToOffset(text, line, column);
            return true;
        }

        /// <summary>
        /// The changes hold offsets into <paramref name="text"/>; they are replaced from the last
        /// to the first, so each one's line and column stay valid. A failed edit leaves the
        /// group uncompleted, and disposing it aborts the group.
        /// </summary>
        private static bool Apply(IEditorHost host, IVsTextLines lines, string text, IList<SqlTextChange> changes, string description)
        {
            var sorted = new List<SqlTextChange>(changes);
            sorted.Sort((left, right) => right.Start.CompareTo(left.Start));
            using (EditorEditTransaction transaction = EditorEditTransaction.Begin(lines, description))
            {
                foreach (SqlTextChange change in sorted)
                {
                    TextPositions.ToLineColumn(text, change.Start, out int startLine, out int startColumn);
                    TextPositions.ToLineColumn(text, change.Start + change.Length, out int endLine, out int endColumn);
                    if (!host.TryReplace(startLine, startColumn, endLine, endColumn, change.Text, description)) return false;
                }
                transaction.Complete();
                return true;
            }
        }
    }
}
