using System.Windows;
using System.Windows.Controls;

namespace MSSQLTool.Results
{
    /// <summary>
    /// The floating window of the results panel (<see cref="ResultsStatsControl"/>). One window at a
    /// time; it opens without taking the focus, so the grid click that shows it keeps the grid's
    /// caret and selection, which the panel then reads.
    /// </summary>
    internal static class ResultsStatsFloatingWindow
    {
        private static Window window;

        public static void ShowOrFocus()
        {
            if (window != null)
            {
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Show();
                return;
            }

            var control = new ResultsStatsControl();
            window = new Window
            {
                Title = LocalizationManager.T("Results statistics"),
                Content = control,
                Width = 340,
                Height = 480,
                ShowActivated = false,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.ToolWindow,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Owner = Application.Current?.MainWindow
            };
            ToolWindowThemeResources.ApplySharedTheme(window);
            window.SetResourceReference(Control.BackgroundProperty, "ToolThemeBackgroundBrush");
            window.SetResourceReference(Control.ForegroundProperty, "ToolThemeForegroundBrush");
            window.Closed += (_, __) =>
            {
                control.Dispose();
                window = null;
            };
            window.Show();
        }
    }
}
