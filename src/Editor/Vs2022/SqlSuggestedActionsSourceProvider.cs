/*
 * The editor finds this provider through MEF for the SQL content types and asks it for a quick-fix
 * source for each view and buffer. It returns a new SqlSuggestedActionsSource, or null when either
 * argument is missing.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
namespace MSSQLTool.Editor.Vs2022
{
    [Export(typeof(ISuggestedActionsSourceProvider))]
    [Name("MSSQL Tool quick fixes")]
    [ContentType("SQL Server Tools")]
    [ContentType("SQL")]
    public sealed class SqlSuggestedActionsSourceProvider : ISuggestedActionsSourceProvider
    {
        public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer textBuffer)
        {
            return textView == null || textBuffer == null ? null : new SqlSuggestedActionsSource(textView, textBuffer);
        }
    }
}
