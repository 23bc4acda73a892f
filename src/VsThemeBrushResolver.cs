using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;

namespace MSSQLTool
{
    /// <summary>
    /// Brushes and colours of the current IDE theme for the tool windows, and the colour arithmetic
    /// that derives the remaining shades from them.
    /// </summary>
    internal static class VsThemeBrushResolver
    {
        /// <summary>
        /// The theme brush for <paramref name="key"/>: from the element's resources (the shell puts
        /// the theme keys there), else from the themed colour the shell reports. Null when neither
        /// resolves, so callers pick their own fallback.
        /// </summary>
        public static Brush ResolveBrush(FrameworkElement element, ThemeResourceKey key)
        {
            if (key == null)
            {
                return null;
            }

            try
            {
                Brush brush = (element?.TryFindResource(key) ?? Application.Current?.TryFindResource(key)) as Brush;
                if (brush != null)
                {
                    return brush;
                }

                System.Drawing.Color themed = VSColorTheme.GetThemedColor(key);
                // An unknown key comes back as the empty colour.
                return themed.IsEmpty ? null : new SolidColorBrush(Color.FromArgb(themed.A, themed.R, themed.G, themed.B));
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not resolve a theme brush.");
                return null;
            }
        }

        /// <summary>Looks up a key of <see cref="EnvironmentColors"/> by its property name; null when the shell has no such key.</summary>
        public static Brush ResolveEnvironmentBrushByName(FrameworkElement element, string keyName)
        {
            if (string.IsNullOrEmpty(keyName))
            {
                return null;
            }

            PropertyInfo property = typeof(EnvironmentColors).GetProperty(keyName, BindingFlags.Public | BindingFlags.Static);
            return ResolveBrush(element, property?.GetValue(null) as ThemeResourceKey);
        }

        /// <summary>The colour of a solid brush; any other brush gives <paramref name="fallback"/>.</summary>
        public static Color GetBrushColor(Brush brush, Color fallback)
        {
            SolidColorBrush solid = brush as SolidColorBrush;
            return solid == null ? fallback : solid.Color;
        }

        /// <summary>Moves each channel of <paramref name="from"/> toward <paramref name="to"/> by <paramref name="amount"/> (0 = from, 1 = to).</summary>
        public static Color BlendColors(Color from, Color to, double amount)
        {
            double share = Math.Max(0, Math.Min(1, amount));
            return Color.FromArgb(
                Blend(from.A, to.A, share),
                Blend(from.R, to.R, share),
                Blend(from.G, to.G, share),
                Blend(from.B, to.B, share));
        }

        /// <summary>
        /// WCAG relative luminance, 0 for black to 1 for white: the sRGB channels are linearized
        /// before the Rec. 709 weights, so the contrast ratio (L1 + 0.05) / (L2 + 0.05) holds.
        /// </summary>
        public static double GetRelativeLuminance(Color color)
        {
            return 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
        }

        private static byte Blend(byte from, byte to, double share)
        {
            return (byte)Math.Round(from + (to - from) * share);
        }

        private static double Linear(byte channel)
        {
            double value = channel / 255.0;
            return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
    }
}
