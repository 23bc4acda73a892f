/*
 * The editor creates this MEF listener and calls it for each new editable document view of the SQL
 * content types. It logs the view's content type, its roles and which format services were
 * supplied, then passes the view to EditorBackground.Attach.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
namespace MSSQLTool.Editor {
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("SQL Server Tools")]
    [ContentType("SQL")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal sealed class EditorBackgroundViewListener : IWpfTextViewCreationListener
    {
        /// <summary>
        /// With AllowDefault, composition still succeeds when the service is not exported; the
        /// property is then null and is passed on as null.
        /// </summary>
        [Import(AllowDefault=true)]
        public IEditorFormatMapService FormatMapService { get; set; }

        [Import(AllowDefault=true)]
        public IClassificationFormatMapService ClassificationFormatMapService { get; set; }

        public void TextViewCreated(IWpfTextView textView)
        {
            // Any failure is logged and swallowed, so a background problem does not stop the text
            // view from opening.
            try
            {
                if (MSSQLToolPackage._logger != null)
                    MSSQLToolPackage._logger.Info("SQL-BACKGROUND listener: view created contentType=" + SafeContentType(textView) + " roles=" + SafeRoles(textView) + " services=" + (FormatMapService != null ? "format" : "-") + "/" + (ClassificationFormatMapService != null ? "classification" : "-"));
                EditorBackground.Attach(textView, FormatMapService, ClassificationFormatMapService);
            }
            catch (Exception ex)
            {
                if (MSSQLToolPackage._logger != null) MSSQLToolPackage._logger.Error(ex, "Could not attach the editor background image.");
            }
        }

        /// <summary>
        /// Both helpers return "?" instead of throwing, because they only feed the log line.
        /// </summary>
        private static string SafeContentType(IWpfTextView view)
        {
            try { return view == null || view.TextBuffer == null ? "?" : view.TextBuffer.ContentType.TypeName; } catch (Exception) { return "?"; }
        }

        private static string SafeRoles(IWpfTextView view)
        {
            try { return view == null || view.Roles == null ? "?" : view.Roles.ToString(); } catch (Exception) { return "?"; }
        }
    }
}
