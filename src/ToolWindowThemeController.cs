using System;
using System.Windows;
using Microsoft.VisualStudio.PlatformUI;

namespace MSSQLTool
{
    /// <summary>
    /// Keeps a tool window in the shell's colour theme: applies the theme now, and again on every
    /// theme change while the owner is loaded, so a window that was closed does not repaint.
    /// </summary>
    internal sealed class ToolWindowThemeController : IDisposable
    {
        private readonly FrameworkElement owner;
        private readonly Action applyTheme;
        private bool disposed;

        public ToolWindowThemeController(FrameworkElement owner, Action applyTheme)
        {
            this.owner = owner;
            this.applyTheme = applyTheme;
            VSColorTheme.ThemeChanged += OnThemeChanged;
            Apply();
        }

        private void OnThemeChanged(ThemeChangedEventArgs e)
        {
            if (disposed || !owner.IsLoaded) return;
            // The event can come from any thread; the owner's elements belong to its dispatcher.
            owner.Dispatcher.BeginInvoke((Action)Apply);
        }

        private void Apply()
        {
            if (disposed) return;
            try
            {
                applyTheme?.Invoke();
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not apply the tool window theme.");
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            VSColorTheme.ThemeChanged -= OnThemeChanged;
        }
    }
}
