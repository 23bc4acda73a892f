/*
 * Exports a second quick info provider for the same SQL content types, ordered before the default
 * provider, that creates a SqlObjectPreviewQuickInfoSource for each text buffer.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;
using MSSQLTool.Analysis;

namespace MSSQLTool.Editor.Vs2022
{
    [Export(typeof(IAsyncQuickInfoSourceProvider))]
    [ContentType("SQL Server Tools")]
    [ContentType("SQL")]
    [Name("MSSQLTool object preview")]
    [Order(Before = "default")]
    public sealed class SqlObjectPreviewQuickInfoProvider : IAsyncQuickInfoSourceProvider
    {
        public IAsyncQuickInfoSource TryCreateQuickInfoSource(ITextBuffer buffer)
        {
            try { return new SqlObjectPreviewQuickInfoSource(buffer); }
            catch (Exception error)
            {
                // A failed construction is reported through FeatureDiagnostics, and the provider
                // returns null so that this buffer gets no object preview.
                FeatureDiagnostics.Report("SQL Quick Info", "The object preview source could not be created", error);
                return null;
            }
        }
    }
}
