/*
 * A MEF-exported provider gives each SQL buffer a single shared SqlDiagnosticsTagger for error-tag
 * requests. DiagnosticSnapshot holds the record that the tagger stores in buffer properties.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows.Threading;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using MSSQLTool.Analysis;
using MSSQLTool.Completion;

namespace MSSQLTool.Editor.Vs2022
{
    [Export(typeof(ITaggerProvider))]
    [ContentType("SQL Server Tools")]
    [ContentType("SQL")]
    [TagType(typeof(IErrorTag))]
    public sealed class SqlDiagnosticsTaggerProvider : ITaggerProvider
    {
        /// <summary>
        /// Creates a buffer-scoped diagnostic tagger for SQL text buffers.
        /// </summary>
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            // Requests for any other tag type get no tagger.
            if (buffer == null || typeof(T) != typeof(IErrorTag))
            {
                return null;
            }

            try
            {
                // One tagger is kept per buffer in its property bag, so every view of the buffer
                // shares a single analysis.
                return buffer.Properties.GetOrCreateSingletonProperty(() => new SqlDiagnosticsTagger(buffer)) as ITagger<T>;
            }
            catch (Exception ex)
            {
                FeatureDiagnostics.Report("SQL Diagnostics", "The diagnostic tagger could not be created", ex);
                return null;
            }
        }
    }

    /// <summary>
    /// The last applied analysis: the snapshot it matched, the findings and the settings used.
    /// </summary>
    internal sealed class DiagnosticSnapshot
    {
        public ITextSnapshot Snapshot;
        public List<AnalysisDiagnostic> Diagnostics;
        public AnalysisSettings Settings;
    }
}
