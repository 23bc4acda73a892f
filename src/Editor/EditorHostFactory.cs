/*
 * Builds the editor host for a TextManager view. Each call probes which editor assemblies and
 * types are available, wraps the view and those capabilities in a TextManagerEditorHost, and
 * attaches the background picture to the matching WPF view when one is found. A static flag makes
 * the capability summary log only for the first host created in the process.
 */
using System;
using System.Reflection;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using MSSQLTool.Editor.TextManager;
using MSSQLTool.Editor.Vs2022;

namespace MSSQLTool.Editor
{
    internal static class EditorHostFactory
    {
        private static bool logged;

        public static IEditorHost Create(IVsTextView textView)
        {
            var capabilities = Probe();
            var host = new TextManagerEditorHost(textView, capabilities);
            if (!logged)
            {
                logged = true;
                if (MSSQLToolPackage._logger != null) MSSQLToolPackage._logger.Info("EDITOR host=" + capabilities.Summary);
            }

            try
            {
                Microsoft.VisualStudio.Text.Editor.IWpfTextView wpfView;
                if (SqlEditorServices.TryGetTextView(textView, out wpfView))
                    EditorBackground.EnsureAttached(wpfView);
            }
            catch (Exception) { /* never break the editor host on a background-attach failure */ }
            return host;
        }

        /// <summary>
        /// Each probe step has its own try block, so a failing lookup keeps earlier results and
        /// lets the later steps run. Any property left unset keeps whatever value the initializer
        /// gave it.
        /// </summary>
        internal static EditorCapabilities Probe()
        {
            var capabilities = new EditorCapabilities
            {
                EditorPath = "textmanager",
                ShellVersion = SafeVersion(typeof(Package).Assembly)
            };

            try
            {
                var editorAssembly = FindLoadedAssembly("Microsoft.VisualStudio.Editor");
                capabilities.EditorAssemblyVersion = SafeVersion(editorAssembly);
                capabilities.HasVsEditorAdapter = editorAssembly != null && editorAssembly.GetType("Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService", false) != null;
            }
            catch (Exception) { }

            try
            {
                capabilities.HasTrackingSpans = FindLoadedAssembly("Microsoft.VisualStudio.Text.Data") != null;
            }
            catch (Exception) { }

            try
            {
                var wpfAssembly = FindLoadedAssembly("Microsoft.VisualStudio.Text.UI.Wpf");
                capabilities.HasWpfTextView = wpfAssembly != null && wpfAssembly.GetType("Microsoft.VisualStudio.Text.Editor.IWpfTextView", false) != null;
                capabilities.HasTextAdornmentLayer = wpfAssembly != null && wpfAssembly.GetType("Microsoft.VisualStudio.Text.Editor.IAdornmentLayer", false) != null;
            }
            catch (Exception) { }

            return capabilities;
        }

        /// <summary>
        /// Prefers an assembly already loaded in the domain, matched by simple name with case
        /// ignored. Only then does it try to load the assembly by name, and a load failure gives
        /// null rather than an exception.
        /// </summary>
        private static Assembly FindLoadedAssembly(string simpleName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (string.Equals(assembly.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase)) return assembly;
            try { return Assembly.Load(new AssemblyName(simpleName)); } catch (Exception) { return null; }
        }

        /// <summary>
        /// An empty string covers both an absent assembly and an unreadable version.
        /// </summary>
        private static string SafeVersion(Assembly assembly)
        {
            try { return assembly == null ? string.Empty : assembly.GetName().Version.ToString(); } catch (Exception) { return string.Empty; }
        }
    }
}
