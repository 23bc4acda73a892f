/*
 * Hands the editor a related-highlight classifier for a SQL buffer, creating it once per buffer
 * and caching it in the buffer's property bag. It first looks up the registered classification
 * type by name. When the registry or the type is missing, or creation throws, it logs or reports
 * the reason and returns null, so that buffer simply gets no highlight.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace MSSQLTool.Editor.Vs2022
{
    /// <summary>
    /// Provides one related-highlight classifier per buffer. Exported for the
    /// "SQL Server Tools" and "SQL" content types.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [ContentType("SQL Server Tools")]
    [ContentType("SQL")]
    internal sealed class RelatedHighlightClassifierProvider : IClassifierProvider
    {
        /// <summary>
        /// AllowDefault lets composition succeed when no export exists; the property is then null
        /// and GetClassifier checks for it.
        /// </summary>
        [Import(AllowDefault = true)]
        public IClassificationTypeRegistryService Registry { get; set; }

        /// <summary>
        /// May be null; it is passed to the classifier as is.
        /// </summary>
        [Import(AllowDefault = true)]
        public IClassificationFormatMapService FormatMapService { get; set; }

        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            if (buffer == null)
            {
                return null;
            }

            try
            {
                IClassificationTypeRegistryService registry = Registry;
                if (registry == null)
                {
                    MSSQLToolPackage._logger?.Info("MSSQLTool: related highlight skipped, no classification registry");
                    return null;
                }

                IClassificationType classification =
                    registry.GetClassificationType(RelatedHighlightClassification.Name);
                if (classification == null)
                {
                    MSSQLToolPackage._logger?.Info("MSSQLTool: related highlight skipped, classification type is not registered");
                    return null;
                }

                // Later calls for the same buffer return the first classifier instead of building
                // another.
                return buffer.Properties.GetOrCreateSingletonProperty(
                    () => new RelatedHighlightClassifier(buffer, classification, FormatMapService));
            }
            catch (Exception ex)
            {
                FeatureDiagnostics.Report("SQL Highlight", "The related-highlight classifier could not be created", ex);
                return null;
            }
        }
    }
}
