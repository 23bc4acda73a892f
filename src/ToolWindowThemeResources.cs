/*
 * Builds a tool window palette from the current Visual Studio theme and stores it in a control's
 * own resources under fixed "ToolTheme..." keys, which the control's styles can then look up. Base
 * brushes are resolved from theme keys, with WPF system colors or fixed colors as fallbacks, and
 * turned into colors. Whether the background counts as light then decides how each surface,
 * button, grid and diff color is derived by blending toward black or white. All 32 brushes are
 * written, and the control is then localized in the same call.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;

namespace MSSQLTool
{
    internal static class ToolWindowThemeResources
    {
        /// <summary>
        /// Every value is recomputed on each call and the same keys are overwritten, so a later
        /// call replaces the whole palette set by an earlier one.
        /// </summary>
        public static void ApplySharedTheme(FrameworkElement control)
        {
            // Each of the four main brushes falls back to a SystemColors brush when ResolveBrush
            // returns null for its theme key.
            Brush toolBackground = VsThemeBrushResolver.ResolveBrush(control, EnvironmentColors.ToolWindowBackgroundBrushKey)
                                   ?? SystemColors.WindowBrush;
            Brush toolForeground = VsThemeBrushResolver.ResolveBrush(control, EnvironmentColors.ToolWindowTextBrushKey)
                                   ?? SystemColors.WindowTextBrush;
            Brush toolBorder = VsThemeBrushResolver.ResolveBrush(control, EnvironmentColors.ToolWindowBorderBrushKey)
                               ?? SystemColors.ActiveBorderBrush;
            Brush linkForeground = VsThemeBrushResolver.ResolveBrush(control, EnvironmentColors.ControlLinkTextBrushKey)
                                   ?? SystemColors.HotTrackBrush;
            // Two environment keys are tried by name in order, then the tool border brush is
            // reused, so the accent brush is never null.
            Brush accentForeground = VsThemeBrushResolver.ResolveEnvironmentBrushByName(control, "MainWindowActiveDefaultBorderBrushKey")
                                     ?? VsThemeBrushResolver.ResolveEnvironmentBrushByName(control, "SystemAccentBrushKey")
                                     ?? toolBorder;
            // The success and error fallbacks use the same RGB values that are passed again as
            // defaults to GetBrushColor below.
            Brush successForeground = VsThemeBrushResolver.ResolveEnvironmentBrushByName(control, "SystemGreenTextBrushKey")
                                      ?? new SolidColorBrush(Color.FromRgb(16, 124, 16));
            Brush errorForeground = VsThemeBrushResolver.ResolveEnvironmentBrushByName(control, "SystemRedTextBrushKey")
                                    ?? new SolidColorBrush(Color.FromRgb(161, 38, 13));

            // The blends and luminance tests below need plain colors; the second argument is the
            // default color handed to GetBrushColor for each role.
            Color toolBackgroundColor = VsThemeBrushResolver.GetBrushColor(toolBackground, Colors.White);
            Color toolForegroundColor = VsThemeBrushResolver.GetBrushColor(toolForeground, Colors.Black);
            Color accentColor = VsThemeBrushResolver.GetBrushColor(accentForeground, Color.FromRgb(0, 122, 204));
            Color successColor = VsThemeBrushResolver.GetBrushColor(successForeground, Color.FromRgb(16, 124, 16));
            Color errorColor = VsThemeBrushResolver.GetBrushColor(errorForeground, Color.FromRgb(161, 38, 13));

            // A background luminance above 0.6 counts as a light theme: surfaces are then darkened
            // by blending toward black, while in a dark theme most are lightened toward white.
            bool isLightTheme = VsThemeBrushResolver.GetRelativeLuminance(toolBackgroundColor) > 0.6;
            Color headerBackground = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.04)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.White, 0.04);
            // Tab header weights rise from resting to hover to selected, for example 0.05, 0.10
            // and 0.16 in a light theme, so each state stands out more than the one before.
            Color tabHeaderBackground = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.05)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.White, 0.06);
            Color tabHeaderHover = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.10)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.White, 0.12);
            Color tabHeaderSelected = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.16)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.White, 0.18);
            Color buttonBackground = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.06)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.White, 0.08);
            // Unlike the other surface colors, button hover and pressed blend toward black in both
            // themes, with weights 0.10 and 0.18 in a dark theme.
            Color buttonHover = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.14)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.10);
            Color buttonPressed = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.22)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.18);
            Color subtleBorder = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.16)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.White, 0.14);
            // Primary button states are derived from the accent color rather than the background:
            // hover blends toward white, pressed toward black.
            Color primaryHover = isLightTheme
                ? VsThemeBrushResolver.BlendColors(accentColor, Colors.White, 0.10)
                : VsThemeBrushResolver.BlendColors(accentColor, Colors.White, 0.14);
            Color primaryPressed = isLightTheme
                ? VsThemeBrushResolver.BlendColors(accentColor, Colors.Black, 0.12)
                : VsThemeBrushResolver.BlendColors(accentColor, Colors.Black, 0.16);
            // Text on the accent fill is black when the accent's luminance exceeds 0.55 and white
            // otherwise, so it contrasts with its button.
            Color primaryForeground = VsThemeBrushResolver.GetRelativeLuminance(accentColor) > 0.55
                ? Colors.Black
                : Colors.White;
            // Danger button states follow the same scheme as the primary ones, starting from the
            // error color and using a 0.55 luminance cut for its text.
            Color dangerHover = isLightTheme
                ? VsThemeBrushResolver.BlendColors(errorColor, Colors.White, 0.08)
                : VsThemeBrushResolver.BlendColors(errorColor, Colors.White, 0.10);
            Color dangerPressed = isLightTheme
                ? VsThemeBrushResolver.BlendColors(errorColor, Colors.Black, 0.12)
                : VsThemeBrushResolver.BlendColors(errorColor, Colors.Black, 0.16);
            Color dangerForeground = VsThemeBrushResolver.GetRelativeLuminance(errorColor) > 0.55
                ? Colors.Black
                : Colors.White;
            // Grid colors use smaller weights than tabs in a light theme, 0.02 for alternate rows,
            // so rows are only faintly striped.
            Color gridHeaderBackground = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.03)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.White, 0.08);
            Color gridAlternateRow = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.02)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.White, 0.04);
            Color gridSelection = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.Black, 0.12)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, Colors.White, 0.14);
            // Diff backgrounds tint the tool background with the success or error color, more
            // strongly in a dark theme (0.36) than in a light one (0.20).
            Color insertedBackground = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, successColor, 0.20)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, successColor, 0.36);
            // Diff text picks black or white from its own background's luminance against 0.52, so
            // it follows the tinted color rather than the theme.
            Color insertedForeground = VsThemeBrushResolver.GetRelativeLuminance(insertedBackground) > 0.52
                ? Colors.Black
                : Colors.White;
            Color deletedBackground = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, errorColor, 0.20)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, errorColor, 0.36);
            Color deletedForeground = VsThemeBrushResolver.GetRelativeLuminance(deletedBackground) > 0.52
                ? Colors.Black
                : Colors.White;
            // Modified lines have no status color of their own and are tinted toward the tool
            // foreground color instead.
            Color modifiedBackground = isLightTheme
                ? VsThemeBrushResolver.BlendColors(toolBackgroundColor, toolForegroundColor, 0.10)
                : VsThemeBrushResolver.BlendColors(toolBackgroundColor, toolForegroundColor, 0.20);
            Color modifiedForeground = VsThemeBrushResolver.GetRelativeLuminance(modifiedBackground) > 0.52
                ? Colors.Black
                : Colors.White;

            // Resolved brushes are stored as the objects returned by the resolver, while every
            // derived color is wrapped in a new SolidColorBrush.
            control.Resources["ToolThemeBackgroundBrush"] = toolBackground;
            control.Resources["ToolThemeForegroundBrush"] = toolForeground;
            control.Resources["ToolThemeBorderBrush"] = toolBorder;
            control.Resources["ToolThemeSubtleBorderBrush"] = new SolidColorBrush(subtleBorder);
            control.Resources["ToolThemeHeaderBackgroundBrush"] = new SolidColorBrush(headerBackground);
            control.Resources["ToolThemeLinkBrush"] = linkForeground;
            // The accent is stored from accentColor rather than the resolved accent brush, so it
            // is always a solid brush, and it also fills primary buttons.
            control.Resources["ToolThemeAccentBrush"] = new SolidColorBrush(accentColor);
            // The status brushes are the resolved or fallback brushes themselves, not rebuilt from
            // successColor or errorColor.
            control.Resources["ToolThemeStatusErrorBrush"] = errorForeground;
            control.Resources["ToolThemeStatusSuccessBrush"] = successForeground;
            control.Resources["ToolThemeTabHeaderBackgroundBrush"] = new SolidColorBrush(tabHeaderBackground);
            control.Resources["ToolThemeTabHeaderHoverBrush"] = new SolidColorBrush(tabHeaderHover);
            control.Resources["ToolThemeTabHeaderSelectedBrush"] = new SolidColorBrush(tabHeaderSelected);
            control.Resources["ToolThemeButtonBackgroundBrush"] = new SolidColorBrush(buttonBackground);
            control.Resources["ToolThemeButtonHoverBrush"] = new SolidColorBrush(buttonHover);
            control.Resources["ToolThemeButtonPressedBrush"] = new SolidColorBrush(buttonPressed);
            control.Resources["ToolThemePrimaryButtonBackgroundBrush"] = new SolidColorBrush(accentColor);
            control.Resources["ToolThemePrimaryButtonHoverBrush"] = new SolidColorBrush(primaryHover);
            control.Resources["ToolThemePrimaryButtonPressedBrush"] = new SolidColorBrush(primaryPressed);
            control.Resources["ToolThemePrimaryButtonForegroundBrush"] = new SolidColorBrush(primaryForeground);
            // Danger buttons are filled with the plain error color, matching the base their hover
            // and pressed colors were blended from.
            control.Resources["ToolThemeDangerButtonBackgroundBrush"] = new SolidColorBrush(errorColor);
            control.Resources["ToolThemeDangerButtonHoverBrush"] = new SolidColorBrush(dangerHover);
            control.Resources["ToolThemeDangerButtonPressedBrush"] = new SolidColorBrush(dangerPressed);
            control.Resources["ToolThemeDangerButtonForegroundBrush"] = new SolidColorBrush(dangerForeground);
            control.Resources["ToolThemeGridHeaderBackgroundBrush"] = new SolidColorBrush(gridHeaderBackground);
            control.Resources["ToolThemeGridAlternateRowBrush"] = new SolidColorBrush(gridAlternateRow);
            control.Resources["ToolThemeGridSelectionBrush"] = new SolidColorBrush(gridSelection);
            control.Resources["ToolThemeDiffInsertedBackgroundBrush"] = new SolidColorBrush(insertedBackground);
            control.Resources["ToolThemeDiffInsertedForegroundBrush"] = new SolidColorBrush(insertedForeground);
            control.Resources["ToolThemeDiffDeletedBackgroundBrush"] = new SolidColorBrush(deletedBackground);
            control.Resources["ToolThemeDiffDeletedForegroundBrush"] = new SolidColorBrush(deletedForeground);
            control.Resources["ToolThemeDiffModifiedBackgroundBrush"] = new SolidColorBrush(modifiedBackground);
            control.Resources["ToolThemeDiffModifiedForegroundBrush"] = new SolidColorBrush(modifiedForeground);

            // Localization of the same control runs after all brushes are set, so one call covers
            // both theme and text.
            LocalizationManager.Apply(control);
        }
    }
}
