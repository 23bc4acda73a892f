using System;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using MSSQLTool.Completion;
using MSSQLTool.Editor;

namespace MSSQLTool.Rendering
{
    /// <summary>
    /// Squiggles and related highlights for a SQL view that cannot take MEF decorations
    /// (EditorCapabilities.SupportsDecorations false): one DiagnosticOverlay and one
    /// SqlPromptHighlightOverlay follow the last active view, and hide while another view is
    /// active. The package calls Track on its timer and Shutdown when it is disposed.
    /// </summary>
    internal static class EditorOverlays
    {
        private static IVsTextView current;
        private static IEditorHost host;
        private static DiagnosticOverlay diagnostics;
        private static SqlPromptHighlightOverlay highlights;

        public static void Track()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            IVsTextView view = ActiveView();
            if (ReferenceEquals(view, current)) return;
            Shutdown();
            current = view;
            if (view == null) return;
            try
            {
                if (!IsSqlDocument(view)) return;
                IEditorHost created = EditorHostFactory.Create(view);
                // MEF views get the tagger and the classifiers instead.
                if (created.Capabilities.SupportsDecorations)
                {
                    created.Dispose();
                    return;
                }
                host = created;
                Func<bool> inactive = () => !ReferenceEquals(ActiveView(), view);
                diagnostics = new DiagnosticOverlay(host, inactive);
                highlights = new SqlPromptHighlightOverlay(view, inactive, host);
                MSSQLToolPackage._logger?.Info("EDITOR overlays started: " + host.Capabilities.Summary);
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not start the editor overlays.");
            }
        }

        public static void Shutdown()
        {
            diagnostics?.Dispose();
            highlights?.Dispose();
            host?.Dispose();
            diagnostics = null;
            highlights = null;
            host = null;
            current = null;
        }

        /// <summary>The last active view, focused or not; null when there is none.</summary>
        private static IVsTextView ActiveView()
        {
            try
            {
                var manager = Package.GetGlobalService(typeof(SVsTextManager)) as IVsTextManager;
                return manager != null && manager.GetActiveView(0, null, out IVsTextView view) == VSConstants.S_OK ? view : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>SSMS keeps every query window in a .sql file (a new one under the temp folder).</summary>
        private static bool IsSqlDocument(IVsTextView view)
        {
            if (view.GetBuffer(out IVsTextLines lines) != VSConstants.S_OK || !(lines is IVsUserData data)) return false;
            Guid key = VSConstants.VsTextBufferUserDataGuid.VsBufferMoniker_guid;
            return data.GetData(ref key, out object moniker) == VSConstants.S_OK
                && string.Equals(Path.GetExtension(moniker as string ?? string.Empty), ".sql", StringComparison.OrdinalIgnoreCase);
        }
    }
}
