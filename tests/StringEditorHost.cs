/*
 * Implements IEditorHost over a plain string so that editor commands can run in tests without the
 * shell. Reads and replacements work on Text, and the caret comes from Caret. Every screen,
 * selection and navigation query reports failure.
 */
using System;
using MSSQLTool.Editor;

namespace MSSQLTool.Tests
{
    /// <summary>An editor over a string, with the zero-based lines and columns of the shell's.</summary>
    internal sealed class StringEditorHost : IEditorHost
    {
        public string Text;
        /// <summary>
        /// -1 means there is no caret, and TryGetCaret returns false until the value is set to 0 or
        /// more.
        /// </summary>
        public int Caret = -1;
        public StringEditorHost(string text) { Text = text; }
        public EditorCapabilities Capabilities => new EditorCapabilities();
        public IntPtr WindowHandle => IntPtr.Zero;
        public bool TryReadAllText(out string text) { text = Text; return true; }

        public bool TryReplace(int startLine, int startColumn, int endLine, int endColumn, string text, string description)
        {
            // Both offsets are taken from the text before the edit, and the span from start to end
            // is replaced with text.
            int start = MSSQLTool.Model.TextPositions.ToOffset(Text, startLine, startColumn);
            int end = MSSQLTool.Model.TextPositions.ToOffset(Text, endLine, endColumn);
            Text = Text.Substring(0, start) + text + Text.Substring(end);
            return true;
        }

        public bool TryGetCaret(out int line, out int column)
        {
            MSSQLTool.Model.TextPositions.ToLineColumn(Text, Caret, out line, out column);
            return Caret >= 0;
        }
        public bool TryGetSelection(out EditorSelection selection) { selection = default(EditorSelection); return false; }
        /// <summary>
        /// Splitting on '\n' and trimming '\r' gives the same line for LF and CRLF text. A line
        /// past the last one throws an index error.
        /// </summary>
        public bool TryGetLineText(int line, out string text) { text = Text.Split('\n')[line].TrimEnd('\r'); return true; }
        public bool TryGetCaretScreenPoint(out int x, out int y, out int lineHeight) { x = y = lineHeight = 0; return false; }
        public bool TryGetPointOfLineColumn(int line, int column, out int x, out int y) { x = y = 0; return false; }
        public bool TryGetViewport(out int firstVisibleLine, out int visibleLines, out int lineHeight) { firstVisibleLine = visibleLines = lineHeight = 0; return false; }
        public bool TryNavigateTo(int line, int column) { return false; }
        public void Dispose() { }
    }
}
