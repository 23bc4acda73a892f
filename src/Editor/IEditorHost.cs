using System;

namespace MSSQLTool.Editor
{
    /// <summary>
    /// One SQL editor view as the analysis, fix and overlay code sees it: text, caret, selection,
    /// screen geometry and edits, in zero-based lines and columns. TextManagerEditorHost is the
    /// implementation over the shell's text manager.
    /// </summary>
    internal interface IEditorHost : IDisposable
    {
        EditorCapabilities Capabilities { get; }
        IntPtr WindowHandle { get; }
        bool TryGetCaret(out int line, out int column);
        bool TryGetSelection(out EditorSelection selection);
        bool TryReadAllText(out string text);
        bool TryGetLineText(int line, out string text);
        bool TryReplace(int startLine, int startColumn, int endLine, int endColumn, string text, string description);
        bool TryGetCaretScreenPoint(out int x, out int y, out int lineHeight);
        bool TryGetPointOfLineColumn(int line, int column, out int x, out int y);
        bool TryGetViewport(out int firstVisibleLine, out int visibleLines, out int lineHeight);
        bool TryNavigateTo(int line, int column);
    }
}
