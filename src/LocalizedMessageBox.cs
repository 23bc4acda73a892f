/*
 * Shows WPF message boxes whose text and caption are passed through LocalizationManager.T right
 * before display, so callers hand over the untranslated strings. The owner window, buttons and
 * icon go to MessageBox unchanged, and its result is returned as is.
 */
using System.Windows;

namespace MSSQLTool
{
    /// <summary>
    /// Wraps MessageBox so that the message text and caption are localized at call time.
    /// </summary>
    internal static class LocalizedMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return MessageBox.Show(LocalizationManager.T(messageBoxText));
        }

        /// <summary>
        /// Text and caption are each looked up on their own, so a caption is translated even when
        /// the text has no entry.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            return MessageBox.Show(LocalizationManager.T(messageBoxText), LocalizationManager.T(caption));
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return MessageBox.Show(LocalizationManager.T(messageBoxText), LocalizationManager.T(caption), button);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(LocalizationManager.T(messageBoxText), LocalizationManager.T(caption), button, icon);
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(owner, LocalizationManager.T(messageBoxText), LocalizationManager.T(caption), button, icon);
        }
    }
}
