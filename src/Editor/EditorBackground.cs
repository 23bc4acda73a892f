/*
 * Paints a user-chosen image behind SQL editor views and takes it off again. Attach registers a
 * view in a weak per-view state table, hooks its background, layout, zoom, size and format-map
 * events, and calls Apply. Apply reads the settings, loads a cached bitmap and paints in one of
 * two modes. In backdrop mode a Grid holding an Image is inserted under the view in a parent
 * panel, and the surfaces above it are made transparent. In format mode the editor format map gets
 * a picture brush, the view gets its base colour and a host ancestor gets a DrawingBrush. Restore
 * and OnViewClosed undo these changes from saved originals, and each state's Applying flag makes
 * the event handlers ignore the writes this class makes itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using MSSQLTool.Editor.Vs2022;

namespace MSSQLTool.Editor
{
    /// <summary>
    /// All members are static, and per-view data lives in ViewState entries keyed weakly by view,
    /// so a view that is garbage collected loses its entry without explicit removal.
    /// </summary>
    internal static class EditorBackground
    {
        /// <summary>
        /// Holds everything Apply changed on one view, so that Restore, RestoreBackdrop and
        /// RestoreHost can put it back and the event handlers can tell this class's own writes from
        /// outside ones.
        /// </summary>
        internal sealed class ViewState
        {
            /// <summary>
            /// The view's background when the state was created, or after the last outside change
            /// seen by OnBackgroundBrushChanged; Apply uses it as the colour under the picture.
            /// </summary>
            public Brush BaseBrush;
            /// <summary>
            /// Last brush SetViewBackground put on the view; OnBackgroundBrushChanged and
            /// OnLayoutChanged compare the current background against it to ignore their own
            /// writes.
            /// </summary>
            public Brush AppliedBrush;
            /// <summary>
            /// True only while Apply, Restore or the close handler are writing; every event handler
            /// returns early when it is set, which stops writes from re-entering Apply.
            /// </summary>
            public bool Applying;
            /// <summary>
            /// Set after a successful Apply and cleared by Restore; the layout and size handlers
            /// react only while it is true, and EnsureAttached retries Apply while it is false.
            /// </summary>
            public bool ImageApplied;

            /// <summary>
            /// The format map found for this view; GetFormatMap caches it, and MapTried makes the
            /// lookup run only once until RefreshAll clears the flag.
            /// </summary>
            public IEditorFormatMap FormatMap;
            public bool MapTried;
            /// <summary>
            /// Guards against subscribing OnFormatMappingChanged twice; it stays false when the
            /// subscription throws, so the next EnsureFormatMap call tries again.
            /// </summary>
            public bool MapHooked;
            /// <summary>
            /// Records which route found the map: "editor-format-map", "view-properties" or "none".
            /// </summary>
            public string MapSource;
            public bool ChromeLogged;
            public string Geometry;

            /// <summary>
            /// Ancestor element that receives the DrawingBrush in format mode; once found it is
            /// kept, and HostAttempts caps layout-driven searches for it at four.
            /// </summary>
            public FrameworkElement Host;
            public int HostAttempts;
            /// <summary>
            /// RestoreHost puts HostOriginalBrush back only while the host still shows
            /// HostAppliedBrush, so a brush set later by someone else is left alone.
            /// </summary>
            public Brush HostOriginalBrush;
            public Brush HostAppliedBrush;

            /// <summary>
            /// "backdrop" or "format" after a successful Apply, null after Restore; OnLayoutChanged
            /// skips host retries while it is "backdrop".
            /// </summary>
            public string Mode;

            /// <summary>
            /// BackdropParent is the panel holding the layer, BackdropRoot the inserted Grid and
            /// BackdropPicture its Image.
            /// </summary>
            public Panel BackdropParent;
            public Grid BackdropRoot;
            public Image BackdropPicture;
            /// <summary>
            /// True when the Grid was found already in the panel instead of created for this view;
            /// a shared layer is never removed from the tree by this view.
            /// </summary>
            public bool BackdropShared;
            /// <summary>
            /// Set once the settings ask for a backdrop and the fit and visual element allow one;
            /// with BackdropRoot still null it lets OnLayoutChanged retry, counted by
            /// BackdropAttempts up to five.
            /// </summary>
            public bool BackdropWanted;
            public int BackdropAttempts;

            public string ChromeCleared;
            public string PanelChildren;

            /// <summary>
            /// Format-map key mapped to a snapshot of that key's properties taken before they were
            /// made transparent; RestoreTextBackground writes these back.
            /// </summary>
            public readonly Dictionary<string, ResourceDictionary> SavedProperties = new Dictionary<string, ResourceDictionary>(StringComparer.Ordinal);
            /// <summary>
            /// Each element whose background was made transparent, paired with the brush it had;
            /// HasClearedBackground keeps one entry per element and RestoreBackdrop walks it in
            /// reverse.
            /// </summary>
            public readonly List<KeyValuePair<FrameworkElement, Brush>> ClearedBackgrounds = new List<KeyValuePair<FrameworkElement, Brush>>();
        }

        /// <summary>
        /// Guards Views, Images and Thumbnails.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly ConditionalWeakTable<IWpfTextView, ViewState> States = new ConditionalWeakTable<IWpfTextView, ViewState>();
        /// <summary>
        /// Marks brushes built by BuildEditorBrush so they are never mistaken for a real base
        /// colour by ChooseBase, RememberBaseBrush or OnBackgroundBrushChanged.
        /// </summary>
        private static readonly ConditionalWeakTable<Brush, object> OwnBrushes = new ConditionalWeakTable<Brush, object>();
        private static readonly object OwnBrushMarker = new object();

        /// <summary>
        /// Guards rememberedBaseBrush, the last base brush seen that was not built here; it is
        /// shared by all views so a view whose own base is one of these brushes can still find a
        /// real colour.
        /// </summary>
        private static readonly object BaseGate = new object();
        private static Brush rememberedBaseBrush;
        /// <summary>
        /// Per format map, the first snapshot of each key; a map can serve several views, and a
        /// second view reapplying must copy the true originals, not the transparent values the
        /// first view already wrote.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Dictionary<string, ResourceDictionary>> MapOriginals = new ConditionalWeakTable<object, Dictionary<string, ResourceDictionary>>();
        /// <summary>
        /// Weak references to attached views, pruned in Track, OpenViews and OnViewClosed, so
        /// tracking never keeps a closed view alive.
        /// </summary>
        private static readonly List<WeakReference<IWpfTextView>> Views = new List<WeakReference<IWpfTextView>>();
        /// <summary>
        /// Decoded bitmaps keyed by the trimmed setting value, case-insensitively; Thumbnails are
        /// keyed by that value plus "|" plus the decode width.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> Images = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, BitmapImage> Thumbnails = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by Attach only from non-null arguments, so later calls that pass null keep the
        /// services given earlier.
        /// </summary>
        internal static IEditorFormatMapService FormatMapService;
        internal static IClassificationFormatMapService ClassificationFormatMapService;

        /// <summary>
        /// Full images are decoded 2560 pixels wide; with only DecodePixelWidth set WPF keeps the
        /// aspect ratio, so a 5120x2880 file decodes to 2560x1440.
        /// </summary>
        private const int DecodeWidth = 2560;
        /// <summary>
        /// Name of the inserted Grid; FindExistingBackdrop uses it to find a layer another view
        /// already put into the same panel.
        /// </summary>
        private const string BackdropName = "MSSQLToolEditorBackdrop";

        /// <summary>
        /// Records the services, attaches a view once and paints it; a second call for a tracked
        /// view only reapplies, so handlers are never subscribed twice.
        /// </summary>
        internal static void Attach(IWpfTextView view, IEditorFormatMapService formatMapService, IClassificationFormatMapService classificationFormatMapService)
        {
            if (formatMapService != null)
            {
                FormatMapService = formatMapService;
            }

            if (classificationFormatMapService != null)
            {
                ClassificationFormatMapService = classificationFormatMapService;
            }

            if (view == null || view.IsClosed)
            {
                return;
            }

            if (States.TryGetValue(view, out ViewState already))
            {
                Apply(view);
                return;
            }

            // Creating the state here captures the view's current background as the creation base
            // before anything in this class changes it.
            ViewState state = States.GetValue(view, v => new ViewState { BaseBrush = v.Background });

            Track(view);
            view.BackgroundBrushChanged += OnBackgroundBrushChanged;
            view.Closed += OnViewClosed;
            view.LayoutChanged += OnLayoutChanged;
            view.ZoomLevelChanged += OnZoomLevelChanged;
            // The visual element's size feeds both the host placement and the backdrop parent
            // check, so a resize triggers OnVisualSizeChanged and a fresh Apply.
            if (view.VisualElement is FrameworkElement element)
            {
                element.SizeChanged += OnVisualSizeChanged;
            }

            // The map is looked up before Apply so its result can be logged; Apply's own call then
            // reuses the cached map or the MapTried flag.
            IEditorFormatMap map = EnsureFormatMap(view, state);
            Apply(view);

            MSSQLToolPackage._logger?.Info("SQL-BACKGROUND attach: formatMap="
                + (map != null ? "yes" : "no")
                + " service=" + DescribeServices()
                + " contentType=" + SafeContentType(view)
                + " roles=" + SafeRoles(view)
                + " enabled=" + SettingsManager.GetEditorBackgroundSettings().enabled);
        }

        /// <summary>
        /// Attaches an unknown view, or reapplies a known one whose last Apply did not finish while
        /// the feature is enabled; a view already painted is left untouched.
        /// </summary>
        internal static void EnsureAttached(IWpfTextView view)
        {
            if (view == null || view.IsClosed)
            {
                return;
            }

            if (States.TryGetValue(view, out ViewState state))
            {
                if (!state.ImageApplied && SettingsManager.GetEditorBackgroundSettings().enabled)
                {
                    Apply(view);
                }

                return;
            }

            Attach(view, FormatMapService, ClassificationFormatMapService);
        }

        /// <summary>
        /// Short log text for the two services, for example "format/-" when only the format map
        /// service is set.
        /// </summary>
        private static string DescribeServices()
        {
            string format = FormatMapService != null ? "format" : "-";
            string classification = ClassificationFormatMapService != null ? "classification" : "-";
            return format + "/" + classification;
        }

        /// <summary>
        /// Returns "?" when the buffer is null or the lookup throws, so building a log line never
        /// fails.
        /// </summary>
        private static string SafeContentType(IWpfTextView view)
        {
            try { return view.TextBuffer == null ? "?" : view.TextBuffer.ContentType.TypeName; } catch (Exception) { return "?"; }
        }

        private static string SafeRoles(IWpfTextView view)
        {
            try { return view.Roles == null ? "?" : view.Roles.ToString(); } catch (Exception) { return "?"; }
        }

        /// <summary>
        /// Merges the views tracked here with those from SqlEditorServices.OpenViews without
        /// duplicates, attaches the unknown ones and reapplies the rest.
        /// </summary>
        internal static void RefreshAll()
        {
            List<IWpfTextView> views = new List<IWpfTextView>(OpenViews());
            foreach (IWpfTextView vs2022View in SqlEditorServices.OpenViews())
            {
                if (!views.Contains(vs2022View))
                {
                    views.Add(vs2022View);
                }
            }

            foreach (IWpfTextView view in views)
            {
                if (!States.TryGetValue(view, out ViewState state))
                {
                    Attach(view, FormatMapService, ClassificationFormatMapService);
                    continue;
                }

                // Clearing MapTried lets GetFormatMap search again for a view whose map was not
                // found on an earlier attempt.
                state.MapTried = false;
                Apply(view);
            }

            MSSQLToolPackage._logger?.Info("SQL-BACKGROUND refresh: views=" + views.Count
                + " enabled=" + SettingsManager.GetEditorBackgroundSettings().enabled);
        }

        private static bool IsOwnBrush(Brush brush) => brush != null && OwnBrushes.TryGetValue(brush, out _);

        /// <summary>
        /// Ignores null and this class's own brushes, so the remembered base is always a brush that
        /// came from outside.
        /// </summary>
        private static void RememberBaseBrush(Brush brush)
        {
            if (brush == null || IsOwnBrush(brush))
            {
                return;
            }

            lock (BaseGate)
            {
                rememberedBaseBrush = brush;
            }
        }

        private static bool HasRememberedBase
        {
            get { lock (BaseGate) { return rememberedBaseBrush != null; } }
        }

        private static Brush RememberedBase
        {
            get { lock (BaseGate) { return rememberedBaseBrush; } }
        }

        /// <summary>
        /// Paints one view according to the current settings; a disabled feature or an image that
        /// cannot be loaded turns into Restore instead.
        /// </summary>
        internal static void Apply(IWpfTextView view)
        {
            if (view == null || view.IsClosed)
            {
                return;
            }

            // Creates a state when Apply runs before Attach, but without the event subscriptions
            // Attach adds.
            ViewState state = States.GetValue(view, v => new ViewState { BaseBrush = v.Background });
            SettingsManager.EditorBackgroundSettings settings = SettingsManager.GetEditorBackgroundSettings();

            if (!settings.enabled)
            {
                Restore(view, state);
                return;
            }

            EnsureFormatMap(view, state);

            BitmapImage image = LoadImage(settings.image);
            if (image == null)
            {
                Restore(view, state);
                return;
            }

            // ChooseBase picks between the current background, the creation base and the
            // remembered base; only the three named sources are handled, and any other result
            // leaves baseBrush null.
            EditorBackgroundRules.BaseBrushSource source = EditorBackgroundRules.ChooseBase(
                IsOwnBrush(view.Background), IsOwnBrush(state.BaseBrush), HasRememberedBase);

            Brush baseBrush = null;
            switch (source)
            {
                case EditorBackgroundRules.BaseBrushSource.Captured: baseBrush = view.Background; break;
                case EditorBackgroundRules.BaseBrushSource.Creation: baseBrush = state.BaseBrush; break;
                case EditorBackgroundRules.BaseBrushSource.Remembered: baseBrush = RememberedBase; break;
            }

            // Keeps the chosen base for other views; nothing is stored when it is null or one of
            // this class's own brushes.
            RememberBaseBrush(baseBrush);

            double effectiveOpacity = EditorBackgroundRules.EffectiveOpacity(
                settings.opacityPercent, settings.dimOnDarkTheme, baseBrush);

            // The picture brush is built in both modes and registered as own, so when it shows up
            // later as a view or map background it is never taken for a new base colour.
            Brush editorBrush = BuildEditorBrush(image, settings.fit, baseBrush, effectiveOpacity);
            OwnBrushes.Add(editorBrush, OwnBrushMarker);

            // Everything written between here and the finally block raises view and map events;
            // Applying makes their handlers return instead of calling Apply again.
            state.Applying = true;
            try
            {
                bool backdrop = false;

                if (settings.useBackdrop)
                {
                    // On success this also replaces effectiveOpacity with the value computed from
                    // the backdrop's resolved base colour.
                    backdrop = TryApplyBackdrop(view, state, image, baseBrush,
                        settings.opacityPercent, settings.dimOnDarkTheme, settings.fit, out effectiveOpacity);
                }
                else
                {
                    state.BackdropWanted = false;
                }

                // Backdrop mode: the view goes transparent so the layer behind it shows, the
                // format-map keys become transparent with no picture, and the host brush is taken
                // back.
                if (backdrop)
                {
                    SetViewBackground(view, state, Brushes.Transparent);
                    ApplyFormatMap(state, null);
                    RestoreHost(state);
                }
                else
                {
                    // Format mode: the view keeps a plain base colour, the text-view key carries
                    // the picture brush and the host gets a DrawingBrush placed over the text
                    // area.
                    SetViewBackground(view, state, baseBrush ?? state.BaseBrush);
                    ApplyFormatMap(state, editorBrush);
                    ApplyHostSurface(view, state, image, baseBrush, effectiveOpacity);
                }

                state.Mode = backdrop ? "backdrop" : "format";
                state.ImageApplied = true;
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Error(ex, "Could not paint the editor background image.");
            }
            finally
            {
                state.Applying = false;
            }
        }

        /// <summary>
        /// Undoes Apply for one view; it returns at once when nothing was changed, that is no image
        /// applied, no saved map values and no backdrop layer.
        /// </summary>
        internal static void Restore(IWpfTextView view, ViewState state)
        {
            if (view == null || state == null)
            {
                return;
            }

            if (!state.ImageApplied && state.SavedProperties.Count == 0 && state.BackdropRoot == null)
            {
                return;
            }

            state.Applying = true;
            try
            {
                RestoreTextBackground(state);

                // When the creation base is one of this class's brushes, the remembered base is
                // used; a null result makes SetViewBackground fall back to state.BaseBrush.
                Brush baseBrush = IsOwnBrush(state.BaseBrush)
                    ? (HasRememberedBase ? RememberedBase : null)
                    : state.BaseBrush;

                // The cleared element backgrounds and the layer are restored before the view
                // background is set, so the view's own colour is written last.
                RestoreBackdrop(state);
                SetViewBackground(view, state, baseBrush);
                RestoreHost(state);

                state.ImageApplied = false;
                state.Mode = null;
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Error(ex, "Could not restore the editor background.");
            }
            finally
            {
                state.Applying = false;
            }
        }

        /// <summary>
        /// Takes the DrawingBrush off the host; Host and HostOriginalBrush are kept, so a later
        /// Apply reuses the same host and original.
        /// </summary>
        private static void RestoreHost(ViewState state)
        {
            if (state == null || state.Host == null)
            {
                return;
            }

            try
            {
                if (GetBackground(state.Host) == state.HostAppliedBrush)
                {
                    SetBackground(state.Host, state.HostOriginalBrush);
                }
            }
            catch (Exception) { }
            finally
            {
                state.HostAppliedBrush = null;
            }
        }

        /// <summary>
        /// Only Control, Panel and Border expose Background here; any other element reads as null
        /// and SetBackground does nothing to it.
        /// </summary>
        private static Brush GetBackground(FrameworkElement element)
        {
            if (element is Control control) return control.Background;
            if (element is Panel panel) return panel.Background;
            if (element is Border border) return border.Background;
            return null;
        }

        private static void SetBackground(FrameworkElement element, Brush brush)
        {
            if (element is Control control) control.Background = brush;
            else if (element is Panel panel) panel.Background = brush;
            else if (element is Border border) border.Background = brush;
        }

        /// <summary>
        /// Sets the brush on the view and, when the visual element is a Control, on that control
        /// too; a null brush falls back to the creation base, and when that is null too nothing
        /// changes.
        /// </summary>
        private static void SetViewBackground(IWpfTextView view, ViewState state, Brush brush)
        {
            if (brush == null)
            {
                brush = state.BaseBrush;
                if (brush == null)
                {
                    return;
                }
            }

            view.Background = brush;
            if (view.VisualElement is Control surface)
            {
                surface.Background = brush;
            }

            state.AppliedBrush = brush;
        }

        /// <summary>
        /// Places the image in a layer behind the view; returns false for no image, a Tile fit,
        /// which one stretched Image cannot show, or a visual element that is not a
        /// FrameworkElement.
        /// </summary>
        private static bool TryApplyBackdrop(IWpfTextView view, ViewState state, BitmapImage image, Brush baseBrush, int opacityPercent, bool dimOnDarkTheme, string fit, out double appliedOpacity)
        {
            appliedOpacity = 0;
            state.BackdropWanted = false;

            if (image == null)
            {
                return false;
            }

            string normalizedFit = SettingsManager.EditorBackgroundSettings.NormalizeFit(fit);
            if (string.Equals(normalizedFit, "Tile", StringComparison.Ordinal))
            {
                return false;
            }

            if (!(view.VisualElement is FrameworkElement element))
            {
                return false;
            }

            // From here on a failure means the layout is not ready yet, for example no sized
            // parent panel, and BackdropWanted lets OnLayoutChanged retry.
            state.BackdropWanted = true;

            Panel parent = state.BackdropParent;

            // A known parent is reused only together with a known layer; otherwise the parent is
            // searched again.
            if (parent == null || state.BackdropRoot == null)
            {
                parent = FindBackdropParent(element);
                if (parent == null)
                {
                    return false;
                }

                state.BackdropParent = parent;
            }

            Grid root = state.BackdropRoot;

            if (root == null)
            {
                // A layer already in the panel under BackdropName is joined instead of adding a
                // second one.
                root = FindExistingBackdrop(parent);
                if (root != null)
                {
                    // Shared: another view created this layer. RestoreBackdrop will not remove it
                    // from the tree while it stays shared.
                    state.BackdropShared = true;
                }
                else
                {
                    root = CreateBackdrop(parent);
                    if (root == null)
                    {
                        return false;
                    }
                }

                state.BackdropRoot = root;
                state.BackdropPicture = FindBackdropPicture(root);
            }

            if (state.BackdropPicture == null)
            {
                return false;
            }

            // On a repeat call the chain is already recorded, so chainBase stays null and
            // ResolveBackdropBase relies on its other sources.
            FrameworkElement surface = ClearSurfaceChain(state, element, parent, out Brush chainBase);

            // At most 600 nodes of the parent's subtree are visited, which bounds the work on
            // large visual trees.
            int budget = 600;
            ClearChromeBackgrounds(state, parent, 0, ref budget);

            Brush resolved = ResolveBackdropBase(state, parent, baseBrush, chainBase);
            if (resolved == null)
            {
                // White is used only when none of the sources in ResolveBackdropBase yields an
                // opaque solid colour.
                resolved = Brushes.White;
            }

            // Opacity is computed against the colour the layer really shows, so dimming follows
            // the resolved base and not the possibly null preferred one.
            appliedOpacity = EditorBackgroundRules.EffectiveOpacity(opacityPercent, dimOnDarkTheme, resolved);

            root.Background = resolved;
            state.BackdropPicture.Source = image;
            state.BackdropPicture.Opacity = appliedOpacity;
            state.BackdropPicture.Stretch = EditorBackgroundRules.StretchFor(normalizedFit);
            // A successful placement resets the retry counter used by OnLayoutChanged.
            state.BackdropAttempts = 0;

            return true;
        }

        /// <summary>
        /// Picks the layer's base colour from the first opaque solid brush among the preferred
        /// base, the creation base, the remembered base, the colour cleared from the surface chain
        /// and up to eight visual ancestors, starting at the parent itself.
        /// </summary>
        private static Brush ResolveBackdropBase(ViewState state, Panel parent, Brush preferred, Brush chainBase)
        {
            if (IsOpaqueSolid(preferred))
            {
                return preferred;
            }

            if (state != null && IsOpaqueSolid(state.BaseBrush))
            {
                return state.BaseBrush;
            }

            Brush remembered = RememberedBase;
            if (IsOpaqueSolid(remembered))
            {
                return remembered;
            }

            if (IsOpaqueSolid(chainBase))
            {
                return chainBase;
            }

            // The parent and its subtree were already made transparent by ClearChromeBackgrounds,
            // so in practice this walk finds its colour in the ancestors above the parent.
            DependencyObject node = parent;
            for (int depth = 0; depth < 8 && node != null; depth++, node = VisualTreeHelper.GetParent(node))
            {
                if (node is FrameworkElement fe)
                {
                    Brush background = GetBackground(fe);
                    if (IsOpaqueSolid(background))
                    {
                        return background;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts only a SolidColorBrush with alpha 255; gradients, image brushes and partly
        /// transparent colours are rejected.
        /// </summary>
        private static bool IsOpaqueSolid(Brush brush)
        {
            return brush is SolidColorBrush solid && solid.Color.A == 255;
        }

        /// <summary>
        /// Walks up to six ancestors and stops at the first Panel; that panel is rejected, not
        /// skipped, when it cannot host a layer, has no size yet or is smaller than the element by
        /// more than one pixel, so for an 800x600 element a 799.5 wide panel passes and a 798 wide
        /// one fails.
        /// </summary>
        private static Panel FindBackdropParent(FrameworkElement element)
        {
            DependencyObject start = element;

            for (int depth = 0; depth < 6; depth++)
            {
                if (start == null)
                {
                    return null;
                }

                start = VisualTreeHelper.GetParent(start);
                if (start == null)
                {
                    return null;
                }

                if (start is Panel panel)
                {
                    if (!CanHostBackdrop(panel))
                    {
                        return null;
                    }

                    if (panel.ActualWidth <= 0 || panel.ActualHeight <= 0)
                    {
                        return null;
                    }

                    if (panel.ActualWidth + 1 < element.ActualWidth)
                    {
                        return null;
                    }

                    if (panel.ActualHeight + 1 < element.ActualHeight)
                    {
                        return null;
                    }

                    return panel;
                }
            }

            return null;
        }

        /// <summary>
        /// These panels stack or position their children instead of overlaying them, so an inserted
        /// layer would not sit behind the view.
        /// </summary>
        private static bool CanHostBackdrop(Panel panel)
        {
            return !(panel is Canvas) && !(panel is StackPanel) && !(panel is WrapPanel);
        }

        /// <summary>
        /// Looks only at direct children of the panel; an exception while enumerating counts as no
        /// layer found.
        /// </summary>
        private static Grid FindExistingBackdrop(Panel parent)
        {
            try
            {
                foreach (UIElement child in parent.Children)
                {
                    if (child is Grid candidate && string.Equals(candidate.Name, BackdropName, StringComparison.Ordinal))
                    {
                        return candidate;
                    }
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Builds the layer and inserts it into the panel; it returns null and logs when the
        /// insertion throws.
        /// </summary>
        private static Grid CreateBackdrop(Panel parent)
        {
            // The layer ignores hit testing so clicks still reach the editor, and ClipToBounds
            // keeps an image larger than the area inside it.
            Grid root = new Grid
            {
                Name = BackdropName,
                IsHitTestVisible = false,
                ClipToBounds = true
            };

            Image picture = new Image
            {
                IsHitTestVisible = false,
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // High-quality scaling matters because the image is often scaled down from its 2560
            // pixel decode width.
            RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);

            root.Children.Add(picture);

            try
            {
                // In a Grid parent the layer spans every row and column so it covers the whole
                // panel; a grid with 3 rows and 2 columns gives RowSpan 3 and ColumnSpan 2, and no
                // definitions leave the default span.
                if (parent is Grid grid)
                {
                    int rows = grid.RowDefinitions.Count;
                    int columns = grid.ColumnDefinitions.Count;
                    if (rows > 0)
                    {
                        Grid.SetRowSpan(root, rows);
                    }

                    if (columns > 0)
                    {
                        Grid.SetColumnSpan(root, columns);
                    }
                }

                // Index 0 puts the layer first among the panel's children, so with equal ZIndex it
                // renders beneath the view and the other children.
                parent.Children.Insert(0, root);
                return root;
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Error(ex, "Could not insert the editor backdrop layer.");
                return null;
            }
        }

        /// <summary>
        /// Returns the first Image child, which for a layer built by CreateBackdrop is its only
        /// child.
        /// </summary>
        private static Image FindBackdropPicture(Grid root)
        {
            foreach (UIElement child in root.Children)
            {
                if (child is Image image)
                {
                    return image;
                }
            }

            return null;
        }

        /// <summary>
        /// Makes every FrameworkElement from the view's element up to, but not including, the
        /// parent transparent, at most eight levels; the first brush seen for each element is
        /// recorded for restore, and chainBase ends as the last newly recorded opaque solid brush,
        /// the one highest up the chain.
        /// </summary>
        private static FrameworkElement ClearSurfaceChain(ViewState state, FrameworkElement element, Panel parent, out Brush chainBase)
        {
            DependencyObject node = element;
            FrameworkElement deepest = null;
            chainBase = null;

            for (int depth = 0; depth < 8 && node != null && node != parent; node = VisualTreeHelper.GetParent(node), depth++)
            {
                if (node is FrameworkElement fe)
                {
                    deepest = fe;
                    Brush brush = GetBackground(fe);
                    SolidColorBrush solid = brush as SolidColorBrush;
                    // A null or already fully transparent brush is not recorded, since there is
                    // nothing to put back.
                    if (brush != null && (solid == null || solid.Color.A != 0))
                    {
                        if (!HasClearedBackground(state, fe))
                        {
                            state.ClearedBackgrounds.Add(new KeyValuePair<FrameworkElement, Brush>(fe, brush));
                            if (IsOpaqueSolid(brush))
                            {
                                chainBase = brush;
                            }
                        }
                    }

                    SetBackground(fe, Brushes.Transparent);
                }
            }

            return deepest;
        }

        /// <summary>
        /// Depth-first pass from the parent that clears the backgrounds of its descendants, up to
        /// depth 10 and while the shared budget lasts; the budget drops by one for each visited
        /// node.
        /// </summary>
        private static void ClearChromeBackgrounds(ViewState state, DependencyObject node, int depth, ref int budget)
        {
            if (node == null || budget <= 0 || depth > 10)
            {
                return;
            }

            // The layer's own subtree is skipped entirely so its base colour and picture stay
            // visible.
            if (state.BackdropRoot != null && node == state.BackdropRoot)
            {
                return;
            }

            // Elements whose type name matches IsChromeExemption keep their background, but their
            // children are still visited.
            if (node is FrameworkElement element && !IsChromeExemption(node.GetType().Name))
            {
                Brush brush = GetBackground(element);
                SolidColorBrush solid = brush as SolidColorBrush;
                if (brush != null && (solid == null || solid.Color.A != 0))
                {
                    if (!HasClearedBackground(state, element))
                    {
                        state.ClearedBackgrounds.Add(new KeyValuePair<FrameworkElement, Brush>(element, brush));
                    }
                    SetBackground(element, Brushes.Transparent);
                }
            }

            budget--;

            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int index = 0; index < count; index++)
            {
                ClearChromeBackgrounds(state, VisualTreeHelper.GetChild(node, index), depth + 1, ref budget);
            }
        }

        /// <summary>
        /// Linear search by reference; keeping only the first entry means the brush restored is the
        /// one from before any clearing.
        /// </summary>
        private static bool HasClearedBackground(ViewState state, FrameworkElement surface)
        {
            for (int index = 0; index < state.ClearedBackgrounds.Count; index++)
            {
                if (state.ClearedBackgrounds[index].Key == surface)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Puts the cleared backgrounds back, then removes the layer or passes it on, and finally
        /// forgets the layer so the next Apply searches for it again.
        /// </summary>
        private static void RestoreBackdrop(ViewState state)
        {
            if (state == null)
            {
                return;
            }

            // Walking backwards undoes the clearing in reverse order, and a failure on one element
            // does not stop the others.
            for (int index = state.ClearedBackgrounds.Count - 1; index >= 0; index--)
            {
                KeyValuePair<FrameworkElement, Brush> pair = state.ClearedBackgrounds[index];
                try
                {
                    SetBackground(pair.Key, pair.Value);
                }
                catch (Exception) { }
            }

            state.ClearedBackgrounds.Clear();

            try
            {
                // A shared layer belongs to the view that created it, so it is left in place. The
                // creator's layer that another open view still shows passes to that view instead.
                ViewState heir = state.BackdropShared || state.BackdropRoot == null ? null : OpenViews()
                    .Select(other => States.TryGetValue(other, out ViewState candidate) ? candidate : null)
                    .FirstOrDefault(candidate => candidate != null && candidate != state && candidate.BackdropRoot == state.BackdropRoot);
                // When this view created the layer and another open view still shows the same
                // Grid, that view becomes its owner and the layer stays in place.
                if (heir != null)
                {
                    heir.BackdropShared = false;
                }
                else if (!state.BackdropShared && state.BackdropParent != null && state.BackdropRoot != null)
                {
                    state.BackdropParent.Children.Remove(state.BackdropRoot);
                }
            }
            catch (Exception) { }

            state.BackdropRoot = null;
            state.BackdropPicture = null;
            state.BackdropParent = null;
            state.BackdropShared = false;
            state.BackdropAttempts = 0;
        }


        /// <summary>
        /// Paints the host ancestor with a DrawingBrush made of the base colour plus the image
        /// placed over the text area at the current zoom and fit.
        /// </summary>
        private static void ApplyHostSurface(IWpfTextView view, ViewState state, BitmapImage image, Brush baseBrush, double opacity)
        {
            if (image == null)
            {
                return;
            }

            if (!(view.VisualElement is FrameworkElement element))
            {
                return;
            }

            double width = element.ActualWidth;
            double height = element.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                // Before the first layout the element can report zero size, so the viewport size
                // is tried next; if both are zero nothing is painted.
                width = view.ViewportWidth;
                height = view.ViewportHeight;
            }

            if (width <= 0 || height <= 0)
            {
                return;
            }

            // ZoomedArea and PlacementForFit turn the text area, the zoom factor and the image's
            // pixel size into the image's rectangle relative to the text area.
            Rect textCanvas = FindTextCanvas(view, element, width, height);
            double zoom = ZoomFactor(view);
            Size area = EditorBackgroundRules.ZoomedArea(textCanvas.Width, textCanvas.Height, zoom);
            Rect placement = EditorBackgroundRules.PlacementForFit(
                SettingsManager.GetEditorBackgroundSettings().fit,
                image.PixelWidth, image.PixelHeight, area.Width, area.Height);

            // A host found earlier is reused; otherwise one is searched using the element's
            // height, and with none found layout retries may try again later.
            FrameworkElement host = state.Host ?? FindHost(element, height);
            if (host == null)
            {
                return;
            }

            Point origin;
            try
            {
                // The element's origin in host coordinates lets the image line up with the text
                // area inside the larger host; an element not connected to the host ends the
                // attempt.
                origin = element.TranslatePoint(new Point(0, 0), host);
            }
            catch (Exception)
            {
                return;
            }

            double hostWidth = Math.Max(1, host.ActualWidth);
            double hostHeight = Math.Max(1, host.ActualHeight);
            Rect hostBounds = new Rect(0, 0, hostWidth, hostHeight);

            // The base colour fills the whole host, and the image is drawn on top with its own
            // opacity so only the picture fades, not the base.
            DrawingGroup group = new DrawingGroup();
            if (baseBrush != null)
            {
                group.Children.Add(new GeometryDrawing(baseBrush, null, new RectangleGeometry(hostBounds)));
            }

            Rect destination = Rect.Empty;
            if (!placement.IsEmpty)
            {
                // For example an element at 40 in the host, a text area at 30 in the element and a
                // placement offset of 10 put the image's left edge at 80 host units.
                destination = new Rect(
                    origin.X + textCanvas.X + placement.X,
                    origin.Y + textCanvas.Y + placement.Y,
                    placement.Width,
                    placement.Height);

                DrawingGroup picture = new DrawingGroup { Opacity = opacity };
                picture.Children.Add(new ImageDrawing(image, destination));
                group.Children.Add(picture);
            }

            // Absolute viewbox and viewport equal to the host bounds map drawing coordinates one
            // to one onto the host, so the image stays at the computed position instead of being
            // stretched to the drawing's content bounds.
            DrawingBrush brush = new DrawingBrush(group)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = hostBounds,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = hostBounds,
                Stretch = Stretch.Fill,
                TileMode = TileMode.None
            };

            try
            {
                brush.Freeze();
            }
            catch (Exception) { }

            // The original brush is captured only the first time, before this class ever paints
            // the host, and the size subscription is added once.
            if (state.Host == null)
            {
                state.Host = host;
                state.HostOriginalBrush = GetBackground(host);
                host.SizeChanged += OnVisualSizeChanged;
            }

            SetBackground(host, brush);
            state.HostAppliedBrush = brush;
        }

        /// <summary>
        /// Converts the zoom percent into a factor, 150 becoming 1.5; values outside 0 to 800, and
        /// any exception, give 1.0.
        /// </summary>
        private static double ZoomFactor(IWpfTextView view)
        {
            try
            {
                double zoom = view.ZoomLevel;
                if (zoom > 0 && zoom < 800)
                {
                    return zoom / 100.0;
                }
            }
            catch (Exception) { }

            return 1.0;
        }

        /// <summary>
        /// Finds the text area inside the element: first through a known text layer type, clamped
        /// into the element, then through the left edge of the first line's first character, and
        /// otherwise the whole element.
        /// </summary>
        private static Rect FindTextCanvas(IWpfTextView view, FrameworkElement element, double width, double height)
        {
            FrameworkElement content = FindDescendant(element, 0, 8);
            if (content != null)
            {
                try
                {
                    Point origin = content.TranslatePoint(new Point(0, 0), element);
                    // For a 1000x700 element and a layer at 60,0 with width 1200, x is 60, w is
                    // min(1200, 940) = 940 and h is 700.
                    double x = Math.Max(0, Math.Min(origin.X, width));
                    double y = Math.Max(0, Math.Min(origin.Y, height));
                    double w = Math.Min(content.ActualWidth > 0 ? content.ActualWidth : (width - x), width - x);
                    double h = Math.Min(height - y, height);
                    if (w > 0 && h > 0)
                    {
                        return new Rect(x, y, w, h);
                    }
                }
                catch (Exception) { }
            }

            try
            {
                IWpfTextViewLineCollection lines = view.TextViewLines;
                if (lines != null && lines.Count > 0)
                {
                    // For example a first character at 48 gives a text area from 48 to the right
                    // edge; a left edge at or below 0, or beyond the width, falls through to the
                    // whole element.
                    double left = lines[0].GetCharacterBounds(lines[0].Start).Left;
                    if (left > 0 && left < width)
                    {
                        return new Rect(left, 0, width - left, height);
                    }
                }
            }
            catch (Exception) { }

            return new Rect(0, 0, width, height);
        }

        /// <summary>
        /// Depth-first search, at most eight levels deep, for the first sized element whose type
        /// name is one of the three text layer names.
        /// </summary>
        private static FrameworkElement FindDescendant(DependencyObject node, int depth, int limit)
        {
            if (node == null || depth > limit)
            {
                return null;
            }

            if (node is FrameworkElement element && element.ActualWidth > 0 && element.ActualHeight > 0)
            {
                string name = node.GetType().Name;
                if (name == "TextContentLayer" || name == "TextRenderingLayer" || name == "WpfTextContentLayer")
                {
                    return element;
                }
            }

            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int index = 0; index < count; index++)
            {
                FrameworkElement found = FindDescendant(VisualTreeHelper.GetChild(node, index), depth + 1, limit);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up to four ancestors and returns the first Control, Panel or Border taller than
        /// the viewport by more than half a unit with a nonzero width; with a viewport of 600, an
        /// ancestor 600.4 high is skipped and one 620 high is taken.
        /// </summary>
        private static FrameworkElement FindHost(FrameworkElement element, double viewportHeight)
        {
            DependencyObject node = element;

            for (int step = 0; step < 4; step++)
            {
                if (node == null)
                {
                    return null;
                }

                node = VisualTreeHelper.GetParent(node);
                // The walk ends at the first ancestor that is not a FrameworkElement.
                if (!(node is FrameworkElement candidate))
                {
                    return null;
                }

                if (candidate.ActualHeight > viewportHeight + 0.5 && candidate.ActualWidth > 0)
                {
                    if (candidate is Control || candidate is Panel || candidate is Border)
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the format-map picture at the image's pixel size with the base colour under it;
        /// the brush's Stretch then scales this drawing to the target according to the fit.
        /// </summary>
        private static Brush BuildEditorBrush(BitmapImage image, string fit, Brush baseBrush, double opacity)
        {
            double width = Math.Max(1, image.PixelWidth);
            double height = Math.Max(1, image.PixelHeight);
            Rect bounds = new Rect(0, 0, width, height);

            DrawingGroup group = new DrawingGroup();
            if (baseBrush != null)
            {
                group.Children.Add(new GeometryDrawing(baseBrush, null, new RectangleGeometry(bounds)));
            }

            DrawingGroup picture = new DrawingGroup { Opacity = opacity };
            picture.Children.Add(new ImageDrawing(image, bounds));
            group.Children.Add(picture);

            DrawingBrush brush = new DrawingBrush(group)
            {
                Stretch = EditorBackgroundRules.StretchFor(fit),
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };

            // For Tile the absolute viewport equal to the image's pixel size makes the drawing
            // repeat at its natural size.
            if (string.Equals(SettingsManager.EditorBackgroundSettings.NormalizeFit(fit), "Tile", StringComparison.Ordinal))
            {
                brush.TileMode = TileMode.Tile;
                brush.ViewportUnits = BrushMappingMode.Absolute;
                brush.Viewport = bounds;
            }

            try
            {
                brush.Freeze();
            }
            catch (Exception) { }

            return brush;
        }

        /// <summary>
        /// Makes every listed format-map key transparent and gives the text-view key the picture
        /// brush when one is passed; a null picture, as in backdrop mode, leaves all keys
        /// transparent.
        /// </summary>
        private static void ApplyFormatMap(ViewState state, Brush picture)
        {
            if (state.FormatMap == null)
            {
                return;
            }

            Dictionary<string, ResourceDictionary> originals = MapOriginals.GetValue(
                state.FormatMap, _ => new Dictionary<string, ResourceDictionary>(StringComparer.Ordinal));

            foreach (string key in EditorBackgroundRules.TransparentBackgroundKeys)
            {
                ResourceDictionary properties = state.FormatMap.GetProperties(key);
                if (properties == null)
                {
                    continue;
                }

                // The copy is taken before the live dictionary is changed below, and only once per
                // map and key, so a later Apply never snapshots its own transparent values.
                if (!originals.TryGetValue(key, out ResourceDictionary original))
                {
                    original = new ResourceDictionary();
                    foreach (DictionaryEntry entry in properties)
                    {
                        original[entry.Key] = entry.Value;
                    }

                    originals[key] = original;
                }

                state.SavedProperties[key] = original;

                properties["BackgroundColor"] = Colors.Transparent;
                // Background is replaced only where the key already defines it, while
                // BackgroundColor is always set.
                if (properties.Contains("Background"))
                {
                    properties["Background"] = IsPictureKey(key) && picture != null ? picture : Brushes.Transparent;
                }

                // Writing the properties raises FormatMappingChanged; the handler ignores it
                // because Applying is set.
                state.FormatMap.SetProperties(key, properties);
            }
        }

        private static bool IsPictureKey(string key)
        {
            return string.Equals(key, EditorBackgroundRules.TextViewBackgroundKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Case-insensitive substring test on the type name, so any name containing Thumb, Popup,
        /// ToolTip, Adorner or Image is exempt; an empty name is not.
        /// </summary>
        private static bool IsChromeExemption(string type)
        {
            if (string.IsNullOrEmpty(type))
            {
                return false;
            }

            return type.IndexOf("Thumb", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("Popup", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("ToolTip", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("Adorner", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("Image", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Writes each saved snapshot back, logging failures per key, then drops the snapshots and
        /// the map's originals so the next Apply copies fresh values.
        /// </summary>
        private static void RestoreTextBackground(ViewState state)
        {
            if (state.FormatMap == null || state.SavedProperties.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<string, ResourceDictionary> pair in state.SavedProperties)
            {
                try
                {
                    state.FormatMap.SetProperties(pair.Key, pair.Value);
                }
                catch (Exception ex)
                {
                    MSSQLToolPackage._logger?.Error(ex, "Could not restore the editor background colour.");
                }
            }

            state.SavedProperties.Clear();

            try
            {
                MapOriginals.Remove(state.FormatMap);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Finds the format map once: through the service first, then through objects published in
        /// the view or buffer property bags; the classification map is only probed for the log
        /// line.
        /// </summary>
        private static IEditorFormatMap GetFormatMap(IWpfTextView view, ViewState state)
        {
            if (state.FormatMap != null)
            {
                return state.FormatMap;
            }

            if (state.MapTried)
            {
                return null;
            }

            state.MapTried = true;

            IEditorFormatMap map = null;
            string mapError = null;
            string mapSource = "none";

            if (FormatMapService != null)
            {
                map = TryGet(() => FormatMapService.GetEditorFormatMap(view), out mapError);
                if (map != null)
                {
                    mapSource = "editor-format-map";
                }
            }

            string classification = "-";
            if (ClassificationFormatMapService != null)
            {
                try
                {
                    classification = ClassificationFormatMapService.GetClassificationFormatMap(view) != null ? "ok" : "null";
                }
                catch (Exception ex)
                {
                    classification = "error:" + ex.GetType().Name;
                }
            }

            if (map == null)
            {
                map = FindPublishedFormatMap(view);
                if (map != null)
                {
                    mapSource = "view-properties";
                }
            }

            state.FormatMap = map;
            state.MapSource = mapSource;

            MSSQLToolPackage._logger?.Info("SQL-BACKGROUND map: source=" + mapSource
                + " type=" + (map == null ? "null" : map.GetType().FullName)
                + " services=" + DescribeServices()
                + " classification=" + classification
                + (mapError == null ? string.Empty : " error=" + mapError));

            return map;
        }

        /// <summary>
        /// Subscribes to the map's changes the first time a map is available; a failed subscription
        /// is logged and left to the next call.
        /// </summary>
        private static IEditorFormatMap EnsureFormatMap(IWpfTextView view, ViewState state)
        {
            IEditorFormatMap map = GetFormatMap(view, state);
            if (map != null && !state.MapHooked)
            {
                try
                {
                    map.FormatMappingChanged += OnFormatMappingChanged;
                    state.MapHooked = true;
                }
                catch (Exception ex)
                {
                    MSSQLToolPackage._logger?.Error(ex, "Could not watch the editor format map.");
                }
            }

            return map;
        }

        /// <summary>
        /// Runs the lookup and turns an exception into a null map plus "Type: message" text for the
        /// log.
        /// </summary>
        private static IEditorFormatMap TryGet(Func<IEditorFormatMap> getter, out string error)
        {
            error = null;
            try
            {
                return getter();
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns the first IEditorFormatMap value in the view's property bag, then in the
        /// buffer's; an exception in either bag moves on to the next.
        /// </summary>
        private static IEditorFormatMap FindPublishedFormatMap(IWpfTextView view)
        {
            try
            {
                foreach (KeyValuePair<object, object> pair in view.Properties.PropertyList)
                {
                    if (pair.Value is IEditorFormatMap map)
                    {
                        return map;
                    }
                }
            }
            catch (Exception) { }

            try
            {
                Microsoft.VisualStudio.Text.ITextBuffer buffer = view.TextBuffer;
                if (buffer != null)
                {
                    foreach (KeyValuePair<object, object> pair in buffer.Properties.PropertyList)
                    {
                        if (pair.Value is IEditorFormatMap map)
                        {
                            return map;
                        }
                    }
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Reapplies on zoom because the host picture is placed from the zoomed text area.
        /// </summary>
        private static void OnZoomLevelChanged(object sender, ZoomLevelChangedEventArgs e)
        {
            if (!(sender is IWpfTextView view) || view.IsClosed)
            {
                return;
            }

            if (!States.TryGetValue(view, out ViewState state) || state.Applying)
            {
                return;
            }

            Apply(view);
        }

        /// <summary>
        /// Treats a background change as an outside change only when it is not this class's last
        /// brush, not fully transparent, which is what backdrop mode sets, and not one of its own
        /// picture brushes.
        /// </summary>
        private static void OnBackgroundBrushChanged(object sender, EventArgs e)
        {
            if (!(sender is IWpfTextView view) || view.IsClosed)
            {
                return;
            }

            ViewState state = States.GetValue(view, v => new ViewState());
            if (state.Applying)
            {
                return;
            }

            if (view.Background == state.AppliedBrush)
            {
                return;
            }

            if (view.Background is SolidColorBrush solid && solid.Color.A == 0)
            {
                return;
            }

            if (IsOwnBrush(view.Background))
            {
                return;
            }

            // A real outside change, such as a theme switch, becomes the new base. The saved
            // snapshots are dropped only when the map shows real values again, so Apply copies
            // those and never this class's own transparent ones.
            state.BaseBrush = view.Background;
            // The saved snapshots are discarded only when the map shows real values again, so
            // Apply copies those and never this class's own transparent ones.
            if (state.FormatMap != null && HasOpaqueBackground(state))
            {
                state.SavedProperties.Clear();
                try
                {
                    MapOriginals.Remove(state.FormatMap);
                }
                catch (Exception) { }
            }

            Apply(view);
        }

        /// <summary>
        /// For each open view using this map, a change that brought back opaque backgrounds, such
        /// as a theme switch, drops the old snapshots and reapplies; changes that leave everything
        /// transparent, including this class's own writes, are ignored.
        /// </summary>
        private static void OnFormatMappingChanged(object sender, FormatItemsEventArgs e)
        {
            if (!(sender is IEditorFormatMap map))
            {
                return;
            }

            foreach (IWpfTextView view in OpenViews())
            {
                if (!States.TryGetValue(view, out ViewState state) || state.FormatMap == null || state.Applying || state.FormatMap != map)
                {
                    continue;
                }

                if (!HasOpaqueBackground(state))
                {
                    continue;
                }

                state.SavedProperties.Clear();
                try
                {
                    MapOriginals.Remove(state.FormatMap);
                }
                catch (Exception) { }

                Apply(view);
            }
        }

        /// <summary>
        /// True when any listed key has a BackgroundColor or solid Background with nonzero alpha; a
        /// key that throws while being read is skipped.
        /// </summary>
        private static bool HasOpaqueBackground(ViewState state)
        {
            foreach (string key in EditorBackgroundRules.TransparentBackgroundKeys)
            {
                try
                {
                    ResourceDictionary properties = state.FormatMap.GetProperties(key);
                    if (properties == null)
                    {
                        continue;
                    }

                    if (properties["BackgroundColor"] is Color color && color.A != 0)
                    {
                        return true;
                    }

                    if (properties["Background"] is SolidColorBrush brush && brush.Color.A != 0)
                    {
                        return true;
                    }
                }
                catch (Exception) { }
            }

            return false;
        }

        /// <summary>
        /// Shared by view elements and hosts; the first painted view whose element or host matches
        /// the sender is reapplied, and the search stops there.
        /// </summary>
        private static void OnVisualSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!(sender is FrameworkElement element))
            {
                return;
            }

            if (!(element is Control) && !(element is Panel) && !(element is Border))
            {
                return;
            }

            foreach (IWpfTextView view in OpenViews())
            {
                if (!States.TryGetValue(view, out ViewState state) || state.Applying || !state.ImageApplied)
                {
                    continue;
                }

                if (view.VisualElement == element || state.Host == element)
                {
                    Apply(view);
                    return;
                }
            }
        }

        /// <summary>
        /// Uses layout passes to retry: up to five more Apply calls while a wanted backdrop has no
        /// layer, then up to four while format mode has no host, and otherwise a reapply when the
        /// surface background was replaced by a visible brush that is not this class's last one.
        /// </summary>
        private static void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            if (!(sender is IWpfTextView view) || view.IsClosed)
            {
                return;
            }

            if (!States.TryGetValue(view, out ViewState state) || state.Applying || !state.ImageApplied)
            {
                return;
            }

            if (state.BackdropWanted && state.BackdropRoot == null && state.BackdropAttempts < 5)
            {
                state.BackdropAttempts++;
                Apply(view);
                return;
            }

            if (state.Host == null && state.HostAttempts < 4 && !string.Equals(state.Mode, "backdrop", StringComparison.Ordinal))
            {
                state.HostAttempts++;
                Apply(view);
                return;
            }

            Control surface = view.VisualElement as Control;
            Brush current = surface != null ? surface.Background : view.Background;

            if (current == state.AppliedBrush)
            {
                return;
            }

            if (current is SolidColorBrush solid && solid.Color.A == 0)
            {
                return;
            }

            Apply(view);
        }

        /// <summary>
        /// Undoes the map and backdrop changes, unsubscribes every handler and drops the view from
        /// tracking.
        /// </summary>
        private static void OnViewClosed(object sender, EventArgs e)
        {
            IWpfTextView view = sender as IWpfTextView;
            if (view == null)
            {
                return;
            }

            if (States.TryGetValue(view, out ViewState state))
            {
                // Applying is left set on this state, so any late event reaching it returns early.
                state.Applying = true;

                try
                {
                    RestoreTextBackground(state);
                    RestoreBackdrop(state);
                }
                catch (Exception) { }

                if (state.FormatMap != null)
                {
                    try
                    {
                        state.FormatMap.FormatMappingChanged -= OnFormatMappingChanged;
                    }
                    catch (Exception) { }

                    state.MapHooked = false;
                }
            }

            try
            {
                view.BackgroundBrushChanged -= OnBackgroundBrushChanged;
                view.LayoutChanged -= OnLayoutChanged;
                view.ZoomLevelChanged -= OnZoomLevelChanged;
                view.Closed -= OnViewClosed;
                if (view.VisualElement is FrameworkElement element)
                {
                    element.SizeChanged -= OnVisualSizeChanged;
                }
                if (state != null && state.Host != null)
                {
                    state.Host.SizeChanged -= OnVisualSizeChanged;
                }
            }
            catch (Exception) { }

            lock (Gate)
            {
                Views.RemoveAll(reference => !reference.TryGetTarget(out IWpfTextView candidate) || candidate == null || candidate == view);
            }
        }

        /// <summary>
        /// Drops dead and closed entries and any existing entry for this view before adding, so
        /// each view appears once.
        /// </summary>
        private static void Track(IWpfTextView view)
        {
            lock (Gate)
            {
                Views.RemoveAll(reference => !reference.TryGetTarget(out IWpfTextView candidate) || candidate == null || candidate == view || candidate.IsClosed);
                Views.Add(new WeakReference<IWpfTextView>(view));
            }
        }

        /// <summary>
        /// Returns the live, open views, newest first, because the list is walked backwards; dead
        /// and closed entries are pruned on the way.
        /// </summary>
        internal static List<IWpfTextView> OpenViews()
        {
            List<IWpfTextView> alive = new List<IWpfTextView>();

            lock (Gate)
            {
                for (int index = Views.Count - 1; index >= 0; index--)
                {
                    if (!Views[index].TryGetTarget(out IWpfTextView candidate) || candidate == null || candidate.IsClosed)
                    {
                        Views.RemoveAt(index);
                        continue;
                    }

                    alive.Add(candidate);
                }
            }

            return alive;
        }

        /// <summary>
        /// Loads and caches the full-size image for a setting value; unresolvable values give null,
        /// and load errors are logged and give null without being cached, so the next Apply tries
        /// again.
        /// </summary>
        internal static BitmapImage LoadImage(string value)
        {
            Uri uri = EditorBackgroundRules.ResolveImageUri(value);
            if (uri == null)
            {
                return null;
            }

            string key = value.Trim();

            lock (Gate)
            {
                if (Images.TryGetValue(key, out BitmapImage cached))
                {
                    return cached;
                }
            }

            // The decode runs outside the lock, so two callers can both decode the same image and
            // the last one stored wins.
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.DecodePixelWidth = DecodeWidth;
                // OnLoad reads the whole image during EndInit, IgnoreImageCache skips WPF's own
                // URI cache so a changed file is read again once ClearImageCache runs, and Freeze
                // lets the bitmap be shared across threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = uri;
                image.EndInit();
                image.Freeze();

                lock (Gate)
                {
                    Images[key] = image;
                }

                return image;
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Error(ex, "Could not load the editor background image: " + key);
                return null;
            }
        }

        /// <summary>
        /// Same loading path as LoadImage with a caller-chosen decode width; each width gets its
        /// own cache entry, so 200 and 400 for one file are two bitmaps.
        /// </summary>
        internal static BitmapImage LoadThumbnail(string value, int decodeWidth)
        {
            Uri uri = EditorBackgroundRules.ResolveImageUri(value);
            if (uri == null)
            {
                return null;
            }

            string key = value.Trim() + "|" + decodeWidth;

            lock (Gate)
            {
                if (Thumbnails.TryGetValue(key, out BitmapImage cached))
                {
                    return cached;
                }
            }

            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.DecodePixelWidth = decodeWidth;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = uri;
                image.EndInit();
                image.Freeze();

                lock (Gate)
                {
                    Thumbnails[key] = image;
                }

                return image;
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Error(ex, "Could not load the editor background thumbnail: " + key);
                return null;
            }
        }

        /// <summary>
        /// Only later loads are affected; brushes already built keep the bitmaps they hold until
        /// the next Apply replaces them.
        /// </summary>
        internal static void ClearImageCache()
        {
            lock (Gate)
            {
                Images.Clear();
                Thumbnails.Clear();
            }
        }
    }
}
