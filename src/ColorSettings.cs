using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace MSSQLTool
{
    /// <summary>
    /// One colour that can be customised: its id, the group it belongs to, the
    /// label and description shown for it, and the default colour used when the
    /// user has not overridden it.
    /// </summary>
    public sealed class ColorSettingDefinition
    {
        public ColorSettingDefinition(string id, string group, string label, string description, string defaultColor, bool disabledHidesFeature = false)
        {
            Id = id;
            Group = group;
            Label = label;
            Description = description;
            // A null default is stored as empty, so callers can test Length without a null check.
            DefaultColor = defaultColor ?? string.Empty;
            // Every setting starts enabled. Only a stored entry can turn one off.
            DefaultEnabled = true;
            DisabledHidesFeature = disabledHidesFeature;
        }

        public string Id { get; }
        public string Group { get; }
        public string Label { get; }

        /// <summary>One plain-English line describing the setting.</summary>
        public string Description { get; }

        /// <summary>Hex colour; empty means "the editor/theme decides".</summary>
        public string DefaultColor { get; }

        /// <summary>Always true.</summary>
        public bool DefaultEnabled { get; }

        /// <summary>
        /// True for the two editor effects (related-token and brace highlight).
        /// </summary>
        public bool DisabledHidesFeature { get; }
    }

    /// <summary>
    /// The single place that knows which colours exist.
    /// </summary>
    public static class ColorSettingsCatalog
    {
        /// <summary>
        /// SettingsManager entries are looked up by these strings, so changing one separates the
        /// setting from any entry already stored under the old id.
        /// </summary>
        public const string RelatedHighlightId = "editor.relatedHighlight";
        public const string BraceMatchId = "editor.braceMatch";

        public const string CompletionMatchAccentId = "completion.matchAccent";
        public const string CompletionTableId = "completion.table";
        public const string CompletionViewId = "completion.view";
        public const string CompletionProcedureId = "completion.procedure";
        public const string CompletionFunctionId = "completion.function";
        public const string CompletionColumnId = "completion.column";
        public const string CompletionKeywordId = "completion.keyword";
        public const string CompletionBackgroundId = "completion.background";
        public const string CompletionForegroundId = "completion.foreground";
        public const string CompletionSelectionBackgroundId = "completion.selectionBackground";
        public const string CompletionSelectionTextId = "completion.selectionText";
        public const string CompletionBorderId = "completion.border";
        public const string CompletionDividerId = "completion.divider";
        public const string CompletionFocusId = "completion.focus";
        public const string CompletionDetailsBackgroundId = "completion.detailsBackground";
        public const string CompletionDetailsTextId = "completion.detailsText";
        public const string CompletionParametersBackgroundId = "completion.parametersBackground";
        public const string CompletionParametersTextId = "completion.parametersText";
        public const string CompletionFooterBackgroundId = "completion.footerBackground";
        public const string CompletionFooterTextId = "completion.footerText";
        public const string CompletionIconTextId = "completion.iconText";
        public const string CompletionTriggerId = "completion.trigger";
        public const string CompletionSelectedTriggerId = "completion.selectedTrigger";
        public const string CompletionDatabaseId = "completion.database";
        public const string CompletionServerId = "completion.server";
        public const string CompletionSchemaId = "completion.schema";
        public const string CompletionParameterId = "completion.parameter";
        public const string CompletionSnippetId = "completion.snippet";
        public const string CompletionJoinId = "completion.join";
        public const string CompletionOtherId = "completion.other";

        /// <summary>
        /// These group names appear as text, and definitions are grouped by comparing against them.
        /// </summary>
        public const string EditorGroup = "SQL editor";
        public const string CompletionGroup = "Completion popup";

        /// <summary>
        /// This array order is the order exposed through All.
        /// </summary>
        private static readonly ColorSettingDefinition[] definitions =
        {
            new ColorSettingDefinition(RelatedHighlightId, EditorGroup, "Related token highlight",
                "Other occurrences of the identifier at the caret. Off: nothing is highlighted.",
                string.Empty, disabledHidesFeature: true),
            new ColorSettingDefinition(BraceMatchId, EditorGroup, "Matching parenthesis highlight",
                "The pair of parentheses around the caret. Off: the pair is not marked.",
                string.Empty, disabledHidesFeature: true),

            new ColorSettingDefinition(CompletionMatchAccentId, CompletionGroup, "Matched text",
                "The prefix that matched inside a suggestion. Off: the built-in accent is used.", "#0A5CB0"),
            new ColorSettingDefinition(CompletionTableId, CompletionGroup, "Table icon",
                "The circle drawn before a table name. Off: the built-in colour is used.", "#287EA6"),
            new ColorSettingDefinition(CompletionViewId, CompletionGroup, "View icon",
                "The circle drawn before a view name. Off: the built-in colour is used.", "#259173"),
            new ColorSettingDefinition(CompletionProcedureId, CompletionGroup, "Procedure icon",
                "The circle drawn before a stored procedure name. Off: the built-in colour is used.", "#7055AA"),
            new ColorSettingDefinition(CompletionFunctionId, CompletionGroup, "Function icon",
                "The circle drawn before a function name. Off: the built-in colour is used.", "#BE6C23"),
            new ColorSettingDefinition(CompletionColumnId, CompletionGroup, "Column icon",
                "The circle drawn before a column name. Off: the built-in colour is used.", "#3C8241"),
            new ColorSettingDefinition(CompletionKeywordId, CompletionGroup, "Keyword icon",
                "The circle drawn before a keyword. Off: the built-in colour is used.", "#555555"),

            new ColorSettingDefinition(CompletionBackgroundId, CompletionGroup, "Popup background", string.Empty, ""),
            new ColorSettingDefinition(CompletionForegroundId, CompletionGroup, "Popup text", string.Empty, ""),
            new ColorSettingDefinition(CompletionSelectionBackgroundId, CompletionGroup, "Selected background", string.Empty, ""),
            new ColorSettingDefinition(CompletionSelectionTextId, CompletionGroup, "Selected text", string.Empty, ""),
            new ColorSettingDefinition(CompletionBorderId, CompletionGroup, "Popup border", string.Empty, ""),
            new ColorSettingDefinition(CompletionDividerId, CompletionGroup, "Popup divider", string.Empty, ""),
            new ColorSettingDefinition(CompletionFocusId, CompletionGroup, "Focused row outline", string.Empty, ""),
            new ColorSettingDefinition(CompletionDetailsBackgroundId, CompletionGroup, "Details background", string.Empty, ""),
            new ColorSettingDefinition(CompletionDetailsTextId, CompletionGroup, "Details text", string.Empty, ""),
            new ColorSettingDefinition(CompletionParametersBackgroundId, CompletionGroup, "Parameters background", string.Empty, ""),
            new ColorSettingDefinition(CompletionParametersTextId, CompletionGroup, "Parameters text", string.Empty, ""),
            new ColorSettingDefinition(CompletionFooterBackgroundId, CompletionGroup, "Footer background", string.Empty, ""),
            new ColorSettingDefinition(CompletionFooterTextId, CompletionGroup, "Footer text", string.Empty, ""),
            new ColorSettingDefinition(CompletionIconTextId, CompletionGroup, "Icon glyph", string.Empty, "#FFFFFF"),
            new ColorSettingDefinition(CompletionTriggerId, CompletionGroup, "Trigger badge", string.Empty, "#EBA91C"),
            new ColorSettingDefinition(CompletionSelectedTriggerId, CompletionGroup, "Selected trigger badge", string.Empty, "#FFDA5C"),
            new ColorSettingDefinition(CompletionDatabaseId, CompletionGroup, "Database icon", string.Empty, "#266EBE"),
            new ColorSettingDefinition(CompletionServerId, CompletionGroup, "Server icon", string.Empty, "#4C6378"),
            new ColorSettingDefinition(CompletionSchemaId, CompletionGroup, "Schema icon", string.Empty, "#4B7D91"),
            new ColorSettingDefinition(CompletionParameterId, CompletionGroup, "Parameter icon", string.Empty, "#A55276"),
            new ColorSettingDefinition(CompletionSnippetId, CompletionGroup, "Snippet icon", string.Empty, "#B48914"),
            new ColorSettingDefinition(CompletionJoinId, CompletionGroup, "Join icon", string.Empty, "#008291"),
            new ColorSettingDefinition(CompletionOtherId, CompletionGroup, "Other icons", string.Empty, "#696969"),
        };

        public static IReadOnlyList<ColorSettingDefinition> All => definitions;

        public static ColorSettingDefinition Find(string id)
        {
            // Null and empty ids return null without scanning.
            if (string.IsNullOrEmpty(id))
                return null;

            foreach (ColorSettingDefinition definition in definitions)
            {
                // The match ignores case, so "Editor.BraceMatch" finds the same definition as
                // BraceMatchId.
                if (string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase))
                    return definition;
            }

            return null;
        }

        /// <summary>
        /// Returns the colour as <c>#RRGGBB</c>, or an empty string when the value is
        /// blank or not a colour at all.
        /// </summary>
        public static string NormalizeColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            try
            {
                // FromHtml also accepts named colours and drops alpha, so "red" becomes "#FF0000"
                // and "#0a5cb0" becomes "#0A5CB0". Malformed text throws and is caught below,
                // which turns it into an empty result.
                System.Drawing.Color color = System.Drawing.ColorTranslator.FromHtml(value.Trim());
                if (color.IsEmpty)
                    return string.Empty;
                return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Parses an HTML colour value into a WPF colour.
        /// Returns false for anything that is not a usable colour.
        /// </summary>
        public static bool TryParseColor(string value, out Color color)
        {
            color = default(Color);
            if (string.IsNullOrWhiteSpace(value))
                return false;

            try
            {
                System.Drawing.Color parsed = System.Drawing.ColorTranslator.FromHtml(value.Trim());
                // Kept as a guard alongside the catch, so an empty result from FromHtml is
                // reported as "no colour" instead of black.
                if (parsed.IsEmpty)
                    return false;
                // FromRgb always makes an opaque colour, so any alpha in the input is lost.
                color = Color.FromRgb(parsed.R, parsed.G, parsed.B);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Formats a WPF colour as <c>#RRGGBB</c>.</summary>
        public static string ToHex(Color color)
        {
            // Alpha is dropped, so ToHex followed by TryParseColor gives back an opaque colour
            // with the same RGB.
            return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        }
    }

    /// <summary>
    /// The consumer side of the settings. Rendering code calls <see cref="TryGetCustomColor"/>
    /// asking "is there a user colour for this id?"; a <c>false</c> answer means "keep your own
    /// built-in default".
    /// </summary>
    public static class ColorSettingsRuntime
    {
        /// <summary>
        /// Raised through <see cref="NotifyChanged"/> when the colour settings change.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>
        /// True when the caller should apply the setting. Ids that are not in the
        /// catalog always count as enabled.
        /// </summary>
        public static bool IsEnabled(string id)
        {
            ColorSettingDefinition definition = ColorSettingsCatalog.Find(id);
            // Unknown ids are never disabled, so rendering code asking about an id outside the
            // catalog keeps working.
            if (definition == null)
                return true;

            SettingsManager.ColorSettingEntry entry = SettingsManager.GetColorSettings().Find(id);
            // A missing entry takes the catalog default, which is always true. So a fresh install
            // applies every setting.
            return entry == null ? definition.DefaultEnabled : entry.enabled;
        }

        /// <summary>
        /// Returns true and fills <paramref name="color"/> only when the setting is
        /// enabled and holds a valid colour. An empty colour is reported as
        /// "no custom colour" so the caller's own default still applies.
        /// </summary>
        public static bool TryGetCustomColor(string id, out Color color)
        {
            color = default(Color);

            if (!IsEnabled(id))
                return false;

            SettingsManager.ColorSettingEntry entry = SettingsManager.GetColorSettings().Find(id);
            // An entry whose colour is blank or unparsable returns false, so the caller keeps its
            // own default rather than getting black. When no entry exists, IsEnabled is true, but
            // this line still returns false.
            return entry != null && ColorSettingsCatalog.TryParseColor(entry.color, out color);
        }

        /// <summary>
        /// The user's colour (normalised) when it is enabled and valid, otherwise the
        /// catalog default. Returns <c>#RRGGBB</c> or an empty string for
        /// "no colour - the theme decides".
        /// </summary>
        public static string EffectiveColorHex(string id)
        {
            ColorSettingDefinition definition = ColorSettingsCatalog.Find(id);
            // Unknown ids yield an empty string here, whereas IsEnabled treats them as enabled.
            if (definition == null)
                return string.Empty;

            SettingsManager.ColorSettingEntry entry = SettingsManager.GetColorSettings().Find(id);
            // A disabled entry falls back to the default even when it holds a valid colour. An
            // enabled entry with an invalid colour also falls back.
            if (entry != null && entry.enabled)
            {
                string normalised = ColorSettingsCatalog.NormalizeColor(entry.color);
                if (normalised.Length > 0)
                    return normalised;
            }

            // For the popup surfaces this is empty, which leaves the choice to the theme.
            return definition.DefaultColor;
        }

        /// <summary>
        /// Raises <see cref="Changed"/>; an exception from a subscriber is logged.
        /// </summary>
        internal static void NotifyChanged()
        {
            // Copying to a local means an unsubscribe between the null check and the call cannot
            // leave a null delegate to invoke.
            EventHandler handler = Changed;
            if (handler == null)
                return;

            try
            {
                // A multicast invocation stops at the first subscriber that throws, so the
                // subscribers after it are not called for this change. The sender is null because
                // the event is static.
                handler(null, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                MSSQLToolPackage._logger?.Debug(exception, "A colour settings subscriber failed.");
            }
        }
    }
}
