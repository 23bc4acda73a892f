using System;
using System.Windows.Media;

namespace MSSQLTool.Editor.Vs2022
{
    internal static class RelatedHighlightActivation
    {
        /// <summary>
        /// Counts views that currently host the adornment; registrations and removals must be
        /// paired or the count stays above zero.
        /// </summary>
        private static int activeViews;

        public static bool IsAdornmentActive => System.Threading.Volatile.Read(ref activeViews) > 0;

        internal static void Register()
        {
            // Interlocked keeps the count correct when views open and close on different threads.
            System.Threading.Interlocked.Increment(ref activeViews);
        }

        internal static void Unregister()
        {
            System.Threading.Interlocked.Decrement(ref activeViews);
        }
    }
}

namespace MSSQLTool.Editor.Vs2022
{
    using System;
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Text.Classification;
    using Microsoft.VisualStudio.Utilities;

    /// <summary>
    /// Names the related-highlight classification so the format definition below
    /// and the classifier that produces the spans both refer to a single string.
    /// </summary>
    internal static class RelatedHighlightClassification
    {
        public const string Name = "MSSQLTool.RelatedHighlight";

        [Export(typeof(ClassificationTypeDefinition))]
        [Name(RelatedHighlightClassification.Name)]
        internal static readonly ClassificationTypeDefinition Definition = new ClassificationTypeDefinition();
    }

    /// <summary>
    /// Color for the related-identifier block highlight.
    /// </summary>
    internal static class RelatedHighlightPalette
    {
        /// <summary>How far the dark-theme block color moves from the background toward white.</summary>
        private const double DarkBlockBlend = 0.16;

        /// <summary>
        /// Relative luminance at or above this counts as a light theme. VS has no
        /// clean "dark?" flag, so the tool window background decides it.
        /// </summary>
        private const double DarkThemeLuminance = 0.45;

        /// <summary>
        /// Used for light themes and whenever the theme background cannot be read.
        /// </summary>
        private static readonly Color LightThemeBlock = Color.FromRgb(0xC0, 0xC0, 0xC0);

        private static bool cached;
        private static Color cachedColor;

        /// <summary>The related-identifier block for the current theme.</summary>
        public static Color Block
        {
            get
            {
                // The color is resolved once and reused until Invalidate is called.
                if (!cached)
                {
                    cachedColor = Build();
                    cached = true;
                }

                return cachedColor;
            }
        }

        /// <summary>Forget the resolved color so the next read picks up a theme or setting change.</summary>
        public static void Invalidate()
        {
            cached = false;
        }

        public static SolidColorBrush CreateBrush()
        {
            var brush = new SolidColorBrush(Block);
            // Frozen brushes cannot be changed and may be shared across threads.
            brush.Freeze();
            return brush;
        }

        public static SolidColorBrush CreateTransparentBrush()
        {
            var brush = new SolidColorBrush(Colors.Transparent);
            brush.Freeze();
            return brush;
        }

        /// <summary>The on/off setting, read at the moment of use.</summary>
        public static bool IsFeatureEnabled => ColorSettingsRuntime.IsEnabled("editor.relatedHighlight");

        private static Color Build()
        {
            Color overridden;
            // A user-chosen color takes precedence over anything derived from the theme.
            if (ColorSettingsRuntime.TryGetCustomColor("editor.relatedHighlight", out overridden))
            {
                return overridden;
            }

            // The tool window background is the nearest thing the VS shell
            // exposes to whether the theme is light or dark.
            if (!TryGetThemeBackground(out Color background) || RelativeLuminance(background) >= DarkThemeLuminance)
            {
                return LightThemeBlock;
            }

            // A dark theme lifts its own background a little toward white.
            return Blend(background, Colors.White, DarkBlockBlend);
        }

        private static bool TryGetThemeBackground(out Color color)
        {
            color = default(Color);
            try
            {
                System.Drawing.Color themed = Microsoft.VisualStudio.PlatformUI.VSColorTheme.GetThemedColor(
                    Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowBackgroundBrushKey);
                // A fully transparent theme color carries no usable background, so it counts as
                // unavailable.
                if (themed.A == 0)
                {
                    return false;
                }

                color = Color.FromRgb(themed.R, themed.G, themed.B);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static double RelativeLuminance(Color color)
        {
            // Channel weights follow the sRGB relative luminance formula, applied to linearized
            // channels.
            return 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
        }

        private static double Linear(byte channel)
        {
            double c = channel / 255.0;
            // Example: channel 255 gives c = 1.0 and a linear value of 1.0; channel 0 gives 0.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        private static Color Blend(Color from, Color to, double amount)
        {
            // Amount runs from 0, meaning from unchanged, to 1, meaning fully to; results stay
            // within 0 to 255 for amounts in that range.
            return Color.FromRgb(
                (byte)Math.Round(from.R + (to.R - from.R) * amount),
                (byte)Math.Round(from.G + (to.G - from.G) * amount),
                (byte)Math.Round(from.B + (to.B - from.B) * amount));
        }
    }

    /// <summary>
    /// The related-highlight background, as a classification format definition.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name(RelatedHighlightClassification.Name)]
    [ClassificationType(ClassificationTypeNames = RelatedHighlightClassification.Name)]
    [UserVisible(true)]
    internal sealed class RelatedHighlightFormat : ClassificationFormatDefinition
    {
        public RelatedHighlightFormat()
        {
            DisplayName = "MSSQLTool related highlight";
            // The brush is taken from the palette when the format is built, so later theme changes
            // need Invalidate and a fresh format to show up.
            BackgroundBrush = RelatedHighlightPalette.CreateBrush();
        }
    }
}
