/*
 * Holds the rules for the editor background picture. It turns a setting value into an image URI,
 * converts between opacity and transparency percents, dims the picture over dark backgrounds, and
 * works out where the picture sits for a given fit. The methods keep no state between calls; apart
 * from file checks and the fit normalizer in the settings class, they only read constants and
 * their arguments.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
namespace MSSQLTool.Editor
{
    internal static class EditorBackgroundRules
    {

        internal const string BuiltInPackPrefix = "pack://application:,,,/MSSQLTool;component/Resources/backgrounds/";
        internal static readonly string[] BuiltInImages = new[] { "sage-breeze", "crimson-horizon", "noir-gold", "violet-starlight", "spark-notebook", "rose-dawn" };
        /// <summary>
        /// Older built-in names stored in settings are mapped to their current names before lookup,
        /// so "builtin:night-sky" still resolves to violet-starlight.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> LegacyBuiltInImages =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                {"mist-forest", "sage-breeze"},
                {"night-sky", "violet-starlight"},
                {"mountain-ridge", "crimson-horizon"},
                {"desert-dunes", "noir-gold"}
            };

        internal const double DarkThemeThreshold = 0.45;
        internal const double DarkThemeFactor = 0.75;

        internal const string TextViewBackgroundKey = "TextView Background";
        internal static readonly string[] PictureSurfaces = new[] { "format-map" };
        internal static readonly string[] TransparentBackgroundKeys = new[] { TextViewBackgroundKey, "Plain Text", "SQL", "TSQL" };

        internal enum BaseBrushSource { Captured, Creation, Remembered, None }

        /// <summary>
        /// Picks which brush counts as the view's own background. The captured brush wins unless
        /// this code set it, then the brush seen at creation, then a remembered one; the result is
        /// None when both candidates are ours and nothing was remembered.
        /// </summary>
        internal static BaseBrushSource ChooseBase(bool capturedIsOurs, bool creationIsOurs, bool hasRemembered)
        {
            if (!capturedIsOurs) return BaseBrushSource.Captured;
            if (!creationIsOurs) return BaseBrushSource.Creation;
            return hasRemembered ? BaseBrushSource.Remembered : BaseBrushSource.None;
        }

        /// <summary>
        /// Accepts either "builtin:&lt;name&gt;" or a file path. A path gives a URI only if the
        /// file exists at the time of the call, and any path or I/O error gives null; a built-in
        /// name is looked up with the stored spelling, so " builtin: Rose-Dawn " ends in
        /// rose-dawn.jpg.
        /// </summary>
        internal static Uri ResolveImageUri(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var v = value.Trim();
            const string builtIn = "builtin:";
            if (v.StartsWith(builtIn, StringComparison.OrdinalIgnoreCase))
            {
                var name = v.Substring(builtIn.Length).Trim();
                string replacement;
                if (LegacyBuiltInImages.TryGetValue(name, out replacement)) name = replacement;
                // Unknown built-in names give null instead of a pack URI that would fail to load;
                // letter case is ignored, as in the prefix and the older names.
                int index = Array.FindIndex(BuiltInImages, image => string.Equals(image, name, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return null;
                name = BuiltInImages[index];
                return new Uri(BuiltInPackPrefix + name + ".jpg", UriKind.Absolute);
            }
            try { return File.Exists(v) ? new Uri(Path.GetFullPath(v), UriKind.Absolute) : null; } catch (Exception) { return null; }
        }

        /// <summary>
        /// Opacity is raised to at least 5 first, so transparency tops out at 95: opacity 2 gives
        /// 95, and opacity 40 gives 60.
        /// </summary>
        internal static int OpacityToTransparency(int opacityPercent)
        {
            return 100 - ClampOpacity(opacityPercent);
        }

        /// <summary>
        /// Both ends are clamped. Transparency 100 gives opacity 0, which is raised to 5, so no
        /// setting makes the picture fully invisible.
        /// </summary>
        internal static int TransparencyToOpacity(int transparencyPercent)
        {
            var transparency = Math.Max(0, Math.Min(100, transparencyPercent));
            return ClampOpacity(100 - transparency);
        }

        private static int ClampOpacity(int opacityPercent)
        {
            return Math.Max(5, Math.Min(100, opacityPercent));
        }

        /// <summary>
        /// Dimming applies only to partial opacity over a dark base brush. Example: 60 percent on a
        /// dark base gives 0.6 × 0.75 = 0.45, and the 5 percent floor gives 0.0375, which rounds to
        /// 0.038.
        /// </summary>
        internal static double EffectiveOpacity(int opacityPercent, bool dimOnDarkTheme, Brush baseBrush)
        {
            var opacity = ClampOpacity(opacityPercent) / 100.0;
            if (dimOnDarkTheme && opacity < 1.0 && IsDark(baseBrush)) opacity *= DarkThemeFactor;
            return Math.Round(Math.Max(0.02, Math.Min(1.0, opacity)), 3);
        }

        /// <summary>
        /// A null brush, or any brush that is neither solid nor gradient, counts as light. A
        /// gradient is judged by the plain average luminance of its stops, with stop offsets
        /// ignored.
        /// </summary>
        internal static bool IsDark(Brush brush)
        {
            if (brush == null) return false;
            var solid = brush as SolidColorBrush;
            if (solid != null) return Luminance(solid.Color) < DarkThemeThreshold;

            var gradient = brush as GradientBrush;
            if (gradient != null && gradient.GradientStops.Count > 0)
            {
                double sum = 0;
                foreach (var stop in gradient.GradientStops) sum += Luminance(stop.Color);
                return (sum / gradient.GradientStops.Count) < DarkThemeThreshold;
            }
            return false;
        }

        /// <summary>
        /// Gives a weighted sum of the channels scaled to 0..1, with alpha ignored. Black gives 0
        /// and white gives 1; pure red gives about 0.21, which counts as dark against the 0.45
        /// threshold.
        /// </summary>
        internal static double Luminance(Color color)
        {
            return (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255.0;
        }

        internal static Stretch StretchFor(string fit)
        {
            switch (MSSQLTool.SettingsManager.EditorBackgroundSettings.NormalizeFit(fit))
            {
                case "Fill": return Stretch.Fill;
                case "Uniform": return Stretch.Uniform;
                case "Tile": return Stretch.Fill;
                default: return Stretch.UniformToFill;
            }
        }

        internal static Rect PicturePlacement(double imageWidth, double imageHeight, double areaWidth, double areaHeight)
        {
            return PlacementForFit("UniformToFill", imageWidth, imageHeight, areaWidth, areaHeight);
        }

        /// <summary>
        /// Returns a centred rectangle in area coordinates, or Rect.Empty for any non-positive size
        /// or for Tile. Example: a 200×100 image in a 400×400 area uses a Uniform scale of min(2,
        /// 4) = 2, giving 400×200 at (0, 100). The cover default uses max = 4, giving 800×400 at
        /// (−200, 0).
        /// </summary>
        internal static Rect PlacementForFit(string fit, double imageWidth, double imageHeight, double areaWidth, double areaHeight)
        {
            if (imageWidth <= 0 || imageHeight <= 0 || areaWidth <= 0 || areaHeight <= 0) return Rect.Empty;
            switch (MSSQLTool.SettingsManager.EditorBackgroundSettings.NormalizeFit(fit))
            {
                case "Fill": return new Rect(0, 0, areaWidth, areaHeight);
                case "Tile": return Rect.Empty;
                case "Uniform":
                {
                    var scale = Math.Min(areaWidth / imageWidth, areaHeight / imageHeight);
                    return Scale(imageWidth, imageHeight, areaWidth, areaHeight, scale);
                }
                default:
                {
                    var scale = Math.Max(areaWidth / imageWidth, areaHeight / imageHeight);
                    return Scale(imageWidth, imageHeight, areaWidth, areaHeight, scale);
                }
            }
        }

        private static Rect Scale(double imageWidth, double imageHeight, double areaWidth, double areaHeight, double scale)
        {
            var width = imageWidth * scale;
            var height = imageHeight * scale;
            return new Rect((areaWidth - width) / 2.0, (areaHeight - height) / 2.0, width, height);
        }

        /// <summary>
        /// A zoom outside the open range 0 to 8, including NaN, falls back to 1. A zoom of 1.5
        /// turns 800×600 into 1200×900.
        /// </summary>
        internal static Size ZoomedArea(double width, double height, double zoom)
        {
            var safeZoom = zoom > 0 && zoom < 8 ? zoom : 1.0;
            return new Size(Math.Max(0, width * safeZoom), Math.Max(0, height * safeZoom));
        }
    }
}
