using MSSQLTool.Analysis;
using MSSQLTool.Editor;
using MSSQLTool.Model;

namespace MSSQLTool.Rendering
{
    internal static class QuickFixActions
    {
        /// <summary>
        /// Applies one diagnostic's fix. For star expansion the caret is moved onto the star and
        /// the editor's asterisk expansion is run; every other fix goes through QuickFixService.
        /// </summary>
        public static bool TryApply(IEditorHost host, string text, AnalysisDiagnostic diagnostic)
        {
            if (host == null || diagnostic == null)
            {
                return false;
            }
            // The caret must be on the star before ActiveEditorLocator.ExpandAsterisk runs,
            // because that command acts at the caret position.
            if (string.Equals(diagnostic.RuleId, "select-star", System.StringComparison.OrdinalIgnoreCase))
            {
                int line;
                int column;
                TextPositions.ToLineColumn(text, diagnostic.Start, out line, out column);
                // If navigation fails, no expansion is attempted and false is returned.
                if (!host.TryNavigateTo(line, column))
                {
                    return false;
                }
                return ActiveEditorLocator.ExpandAsterisk();
            }
            return QuickFixService.TryApply(host, text, diagnostic);
        }
    }
}
