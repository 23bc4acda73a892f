/*
 * Defines a classification type for matched braces and gives it an editor background colour taken
 * from a user setting or derived from the current theme. BraceMatchPalette computes that colour on
 * first read and keeps it until Invalidate is called, handing out frozen brushes built from it.
 * BraceMatchFormat takes one such brush when it is constructed. BraceMatchClassifierProvider looks
 * up the registered classification type by the shared name and attaches a single
 * BraceMatchClassifier to each SQL text buffer. Any failure while creating the classifier is
 * reported and leaves the buffer without one.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace MSSQLTool.Editor.Vs2022
{
    internal static class BraceMatchClassification
    {
        /// <summary>
        /// The same string names the classification type, the format definition and the provider's
        /// registry lookup, so all three must stay identical.
        /// </summary>
        public const string Name = "MSSQLTool.BraceMatch";

        [Export(typeof(ClassificationTypeDefinition))]
        [Name(Name)]
        internal static readonly ClassificationTypeDefinition Definition = new ClassificationTypeDefinition();
    }

    internal static class BraceMatchPalette
    {
        /// <summary>
        /// Fraction of the way the theme background is moved toward DarkAccent when the theme
        /// counts as dark.
        /// </summary>
        private const double DarkBlockBlend = 0.40;
        /// <summary>
        /// A background whose relative luminance is at or above this value is treated as a light
        /// theme.
        /// </summary>
        private const double DarkThemeLuminance = 0.45;

        /// <summary>
        /// Set once Block has built a colour and cleared by Invalidate, so the next read of Block
        /// rebuilds from the current settings and theme.
        /// </summary>
        private static bool cached;
        private static Color cachedColor;

        public static Color Block
        {
            get { if (!cached) { cachedColor = Build(); cached = true; }  return cachedColor; }
        }

        public static void Invalidate() { cached = false; }

        public static SolidColorBrush CreateBrush()
        {
            SolidColorBrush brush = new SolidColorBrush(Block);
            // A frozen WPF brush is immutable and can be shared across threads and editor views.
            brush.Freeze();
            return brush;
        }

        public static SolidColorBrush CreateTransparentBrush()
        {
            SolidColorBrush brush = new SolidColorBrush(Colors.Transparent);
            brush.Freeze();
            return brush;
        }

        public static bool IsFeatureEnabled { get { return ColorSettingsRuntime.IsEnabled("editor.braceMatch"); } }
        public static bool TryGetCustomColor(out Color color) { return ColorSettingsRuntime.TryGetCustomColor("editor.braceMatch", out color); }

        /// <summary>
        /// A custom colour from settings wins; if the theme background can't be read, the light
        /// block is used. Example: a background of (30,30,30) has a luminance of about 0.013, which
        /// is below 0.45, so it is blended 40% toward (127,116,216), giving (69,64,104).
        /// </summary>
        private static Color Build()
        {
            Color color;
            if (ColorSettingsRuntime.TryGetCustomColor("editor.braceMatch", out color)) return color;
            Color background;
            if (!TryGetThemeBackground(out background)) return LightThemeBlock;

            return RelativeLuminance(background) >= DarkThemeLuminance
                ? LightThemeBlock
                : Blend(background, DarkAccent, DarkBlockBlend);
        }

        private static bool TryGetThemeBackground(out Color color)
        {
            color = default(Color);
            // Any exception from the theme service is treated the same as having no background.
            try
            {
                System.Drawing.Color drawingColor = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundBrushKey);
                // A fully transparent colour carries no usable shade, so the caller falls back to
                // the light block.
                if (drawingColor.A == 0) return false;
                color = Color.FromRgb(drawingColor.R, drawingColor.G, drawingColor.B);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// sRGB relative luminance as defined by WCAG, ranging from 0 for black to 1 for white.
        /// </summary>
        private static double RelativeLuminance(Color color)
        {
            return 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
        }

        private static double Linear(byte channel)
        {
            // Scales the channel to 0..1 and removes sRGB gamma; small values use the linear
            // segment, and larger values use the power curve.
            double value = channel / 255.0;
            return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// Per-channel linear interpolation: an amount of 0 returns from, and 1 returns to. With an
        /// amount between 0 and 1, each result stays within the byte range.
        /// </summary>
        private static Color Blend(Color from, Color to, double amount)
        {
            return Color.FromRgb(
                (byte)Math.Round(from.R + (to.R - from.R) * amount),
                (byte)Math.Round(from.G + (to.G - from.G) * amount),
                (byte)Math.Round(from.B + (to.B - from.B) * amount));
        }

        private static readonly Color LightThemeBlock = Color.FromRgb(210, 204, 240);
        private static readonly Color DarkAccent = Color.FromRgb(127, 116, 216);
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name(BraceMatchClassification.Name)]
    [ClassificationType(ClassificationTypeNames = BraceMatchClassification.Name)]
    [UserVisible(true)]
    internal sealed class BraceMatchFormat : ClassificationFormatDefinition
    {
        public BraceMatchFormat()
        {
            DisplayName = "MSSQLTool matched parenthesis";
            // The brush reflects Block at the moment this format is instantiated; a later
            // Invalidate does not change it.
            BackgroundBrush = BraceMatchPalette.CreateBrush();
        }
    }

    [Export(typeof(IClassifierProvider))]
    [ContentType("SQL Server Tools")]
    [ContentType("SQL")]
    internal sealed class BraceMatchClassifierProvider : IClassifierProvider
    {
        /// <summary>
        /// AllowDefault leaves this null when nothing is exported, which GetClassifier checks
        /// before use.
        /// </summary>
        [Import(AllowDefault = true)]
        public IClassificationTypeRegistryService Registry { get; set; }

        [Import(AllowDefault = true)]
        public IClassificationFormatMapService FormatMapService { get; set; }

        public IClassifier GetClassifier(ITextBuffer buffer)
        {
            if (buffer == null) return null;
            try
            {
                if (Registry == null) return null;
                IClassificationType classification = Registry.GetClassificationType(BraceMatchClassification.Name);
                if (classification == null) return null;
                // Keyed by the classifier type in the buffer's property bag, so repeated calls for
                // the same buffer return the first classifier.
                return buffer.Properties.GetOrCreateSingletonProperty(() =>
                    new BraceMatchClassifier(buffer, classification, FormatMapService, Registry));
            }
            catch (Exception error)
            {
                FeatureDiagnostics.Report("SQL Highlight", "The brace-matching classifier could not be created", error);
                return null;
            }
        }
    }
}
