/*
 * Records detected editor features and version strings as public fields, derives decoration
 * support from two of them, and formats them all into one diagnostic line. A separate immutable
 * struct carries a start and end line/column pair.
 */
namespace MSSQLTool.Editor
{
    internal sealed class EditorCapabilities
    {
        public string ShellVersion = string.Empty; public string EditorAssemblyVersion = string.Empty;
        public bool HasVsEditorAdapter; public bool HasWpfTextView; public bool HasTextAdornmentLayer; public bool HasTrackingSpans;
        public string EditorPath = "textmanager";
        /// <summary>
        /// Both the WPF text view and the adornment layer are required, so either flag alone gives
        /// false.
        /// </summary>
        public bool SupportsDecorations => HasWpfTextView && HasTextAdornmentLayer;
        /// <summary>
        /// Empty version strings print as "?", for example "shell=? editor=? adapter=no ...".
        /// </summary>
        public string Summary => "shell=" + (string.IsNullOrEmpty(ShellVersion) ? "?" : ShellVersion) + " editor=" + (string.IsNullOrEmpty(EditorAssemblyVersion) ? "?" : EditorAssemblyVersion) + " adapter=" + (HasVsEditorAdapter ? "yes" : "no") + " wpfView=" + (HasWpfTextView ? "yes" : "no") + " adornments=" + (HasTextAdornmentLayer ? "yes" : "no") + " trackingSpans=" + (HasTrackingSpans ? "yes" : "no") + " path=" + EditorPath;
    }
    internal readonly struct EditorSelection
    {
        public EditorSelection(int startLine, int startColumn, int endLine, int endColumn) { StartLine = startLine; StartColumn = startColumn; EndLine = endLine; EndColumn = endColumn; }
        public int StartLine { get; } public int StartColumn { get; } public int EndLine { get; } public int EndColumn { get; }
    }
}
