/*
 * Opens hyperlink targets through the shell's default handler, and marks a RequestNavigate event
 * handled only when a non-blank URI was started.
 */
using System;
using System.Diagnostics;
using System.Windows.Navigation;

namespace MSSQLTool
{
    internal static class ToolWindowNavigation
    {
        public static bool OpenExternalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
            return true;
        }

        public static void HandleRequestNavigate(RequestNavigateEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            // A null Uri gives a null string, which OpenExternalUrl rejects, leaving the event
            // unhandled.
            if (OpenExternalUrl(e.Uri?.AbsoluteUri))
            {
                e.Handled = true;
            }
        }
    }
}
