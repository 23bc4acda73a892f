using System;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using MSSQLTool.Editor.TextManager;
using MSSQLTool.Editor.Vs2022;

namespace MSSQLTool.Editor
{
    /// <summary>Locates the active TextManager view and creates an editor host for it.</summary>
    internal static class ActiveEditorLocator
    {
        /// <summary>
        /// The last active view counts even without focus, so a button of a tool window (which
        /// then has the focus) still reaches the editor.
        /// </summary>
        public static IEditorHost CreateHost()
        {
            var view = GetActiveView(false);
            if (view == null) return null;
            // Host creation failures give null, the same result as having no active view.
            try { return EditorHostFactory.Create(view); } catch (Exception) { return null; }
        }

        public static bool ExpandAsterisk()
        {
            var view = GetActiveView(false);
            // False both when no view is active and when the expansion did nothing.
            return view != null && AsteriskExpansionService.TryExpand(view);
        }

        /// <summary>
        /// By default only the view that has keyboard focus counts; pass false to accept the last
        /// active view.
        /// </summary>
        internal static IVsTextView GetActiveView(bool mustHaveFocus = true)
        {
            try
            {
                var manager = Package.GetGlobalService(typeof(SVsTextManager)) as IVsTextManager;
                IVsTextView view;
                // Any HRESULT other than S_OK, or a missing text manager service, yields null.
                if (manager != null && manager.GetActiveView(mustHaveFocus ? 1 : 0, null, out view) == Microsoft.VisualStudio.VSConstants.S_OK)
                    return view;
            }
            catch (Exception) { }
            return null;
        }
    }
}
