/*
 * Draws wavy underlines for SQL analysis diagnostics over an editor window and shows a tooltip for
 * the diagnostic under the mouse or caret. A background DispatcherTimer drives everything through
 * Update. Each tick reads the text, re-analyzes once it has stayed unchanged for a while, hides
 * everything during scrolling, redraws only when a geometry signature changes, then updates the
 * tooltip. The squiggles and the tooltip live in separate borderless, transparent WPF windows with
 * click-through, no-activate styles. Their positions are converted from screen pixels to
 * device-independent units. Mouse hover is tested against the hits list built while drawing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MSSQLTool.Analysis;
using MSSQLTool.Editor;
using MSSQLTool.Model;

namespace MSSQLTool.Rendering
{
    /// <summary>
    /// A transparent, non-interactive WPF window laid over the text view area. Squiggles for the
    /// analysis diagnostics are drawn inside it, and a click-through tooltip shows the diagnostic
    /// under the mouse or the caret.
    /// </summary>
    internal sealed class DiagnosticOverlay : IDisposable
    {
        /// <summary>
        /// The text must stay unchanged this long after a change is first seen before Analyze runs.
        /// With a 400 ms tick, that is the second tick after the change.
        /// </summary>
        private const int AnalysisDebounceMilliseconds = 650;
        /// <summary>
        /// The same diagnostic must stay targeted from the same source, mouse or caret, for this
        /// long. Because the check runs once per tick, the real delay rounds up to a tick.
        /// </summary>
        private const int HoverDelayMilliseconds = 600;
        /// <summary>
        /// After the viewport top moves, the squiggles and tooltip stay hidden until it has been
        /// still this long.
        /// </summary>
        private const int ScrollSettleMilliseconds = 300;
        private readonly IEditorHost host;
        /// <summary>
        /// Polled each tick; while it returns true everything is hidden and no analysis runs. A
        /// null argument becomes a delegate that always returns false.
        /// </summary>
        private readonly Func<bool> suppressed;
        private readonly AnalysisEngine engine = new AnalysisEngine();
        private List<AnalysisDiagnostic> diagnostics = new List<AnalysisDiagnostic>();
        private AnalysisSettings settings = SettingsManager.GetAnalysisSettings();
        private int settingsVersion = SettingsManager.AnalysisSettingsVersion;
        private readonly DispatcherTimer timer;
        /// <summary>
        /// lastText is the latest text seen and times the debounce; lastAnalyzedText is the text
        /// the diagnostics came from. Clearing lastAnalyzedText forces a re-analysis.
        /// </summary>
        private string lastText;
        private string lastAnalyzedText;
        private string lastDrawSignature;
        private DateTime lastTextChangeUtc = DateTime.MinValue;
        /// <summary>
        /// Index of the targeted diagnostic, or -1 for none. Together with hoverFromMouse and
        /// hoverSinceUtc it times the hover delay.
        /// </summary>
        private int hoverDiagnostic = -1;
        private bool hoverFromMouse;
        private string lastTipSignature;
        private Window surface;
        private Canvas canvas;
        private Window tip;
        private TextBlock tipText;
        private Border tipBorder;
        private readonly List<SquiggleHit> hits = new List<SquiggleHit>();
        private DateTime hoverSinceUtc = DateTime.MinValue;
        /// <summary>
        /// int.MinValue means no viewport has been read yet, so the first reading is not counted as
        /// a scroll.
        /// </summary>
        private int lastViewportTop = int.MinValue;
        private DateTime lastScrollUtc = DateTime.MinValue;
        private bool disposed;
        private bool shown;

        public DiagnosticOverlay(IEditorHost host, Func<bool> suppressed)
        {
            this.host = host;
            this.suppressed = suppressed ?? new Func<bool>(() => false);
            // Starts at 400 ms; Update later switches between 400 and 1200 ms depending on text
            // length.
            timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(400) };
            timer.Tick += (s, e) => Update();
            timer.Start();
        }

        /// <summary>
        /// The order of steps matters: settings and text tracking come before analysis, the scroll
        /// check comes before drawing, and hover runs only after DrawIfNeeded has rebuilt hits. Any
        /// exception is logged and hides the overlay instead of leaving the tick.
        /// </summary>
        private void Update()
        {
            if (disposed)
            {
                return;
            }
            try
            {
                if (suppressed() || host == null)
                {
                    HideAll();
                    return;
                }
                if (settingsVersion != SettingsManager.AnalysisSettingsVersion)
                {
                    settingsVersion = SettingsManager.AnalysisSettingsVersion;
                    settings = SettingsManager.GetAnalysisSettings();
                    // The current text now counts as not analyzed, so new settings take effect as
                    // soon as the quiet period holds.
                    lastAnalyzedText = null;
                }
                string text;
                // Unreadable or empty text hides everything but keeps the previous diagnostics and
                // lastText.
                if (!host.TryReadAllText(out text) || string.IsNullOrEmpty(text))
                {
                    HideAll();
                    return;
                }
                if (!string.Equals(text, lastText, StringComparison.Ordinal))
                {
                    lastText = text;
                    lastTextChangeUtc = DateTime.UtcNow;
                }
                // Each tick reads and compares the whole text, so texts over 200000 characters are
                // polled every 1200 ms. The interval is only reassigned when it differs by more
                // than 1 ms.
                int tick = text.Length > 200000 ? 1200 : 400;
                if (Math.Abs(timer.Interval.TotalMilliseconds - tick) > 1)
                {
                    timer.Interval = TimeSpan.FromMilliseconds(tick);
                }
                // Analysis needs both new text and a quiet period. For example, a change first
                // seen at 0 ms is analyzed on the 800 ms tick, and each further change restarts
                // the wait.
                if (!string.Equals(text, lastAnalyzedText, StringComparison.Ordinal)
                    && (DateTime.UtcNow - lastTextChangeUtc).TotalMilliseconds >= AnalysisDebounceMilliseconds)
                {
                    Analyze(text);
                }
                int viewTop;
                int viewBottom;
                int viewLineHeight;
                if (host.TryGetViewport(out viewTop, out viewBottom, out viewLineHeight))
                {
                    if (viewTop != lastViewportTop)
                    {
                        if (lastViewportTop != int.MinValue)
                        {
                            lastScrollUtc = DateTime.UtcNow;
                        }
                        lastViewportTop = viewTop;
                    }
                    // lastScrollUtc starts at DateTime.MinValue, so this stays false until a real
                    // scroll has happened.
                    if ((DateTime.UtcNow - lastScrollUtc).TotalMilliseconds < ScrollSettleMilliseconds)
                    {
                        HideSurface();
                        HideTooltip();
                        return;
                    }
                }
                if (diagnostics.Count == 0)
                {
                    HideSurface();
                    HideTooltip();
                    return;
                }
                DrawIfNeeded(text);
                UpdateHover(text);
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Code analysis overlay failed.");
                HideAll();
            }
        }

        /// <summary>
        /// Reloads settings, turns the caret into a text offset (-1 if the caret is unavailable),
        /// runs the engine and publishes the result under "active". Clearing lastDrawSignature
        /// forces the next DrawIfNeeded to redraw.
        /// </summary>
        private void Analyze(string text)
        {
            settings = SettingsManager.GetAnalysisSettings();
            int caretOffset = -1;
            int caretLine;
            int caretColumn;
            if (host.TryGetCaret(out caretLine, out caretColumn))
            {
                caretOffset = TextPositions.ToOffset(text, caretLine, caretColumn);
            }
            diagnostics = engine.Analyze(text, settings, caretOffset);
            lastAnalyzedText = text;
            lastDrawSignature = null;
            AnalysisResultsBroker.Publish("active", text, diagnostics, settings);
        }

        /// <summary>
        /// Places the surface over the editor's client area and draws one squiggle segment per line
        /// of each shown diagnostic. It also records a screen-pixel hit box for each segment. If
        /// the handle, client rect or origin cannot be read, it returns and leaves the current
        /// drawing as it is.
        /// </summary>
        private void DrawIfNeeded(string text)
        {
            IntPtr window = host.WindowHandle;
            if (window == IntPtr.Zero)
            {
                return;
            }
            NativeRect client;
            if (!GetClientRect(window, out client))
            {
                return;
            }
            // Math.Max turns zero or negative sizes into 1, so the next check hides the surface
            // for any client area 1 pixel or less across.
            int clientWidth = Math.Max(1, client.Right - client.Left);
            int clientHeight = Math.Max(1, client.Bottom - client.Top);
            if (clientWidth <= 1 || clientHeight <= 1)
            {
                HideSurface();
                return;
            }
            int viewTop;
            int viewBottom;
            int viewLineHeight;
            host.TryGetViewport(out viewTop, out viewBottom, out viewLineHeight);
            // When the reported line height is zero or negative, 18 pixels is used so baselines
            // and hit boxes still get a height.
            if (viewLineHeight <= 0)
            {
                viewLineHeight = 18;
            }
            NativePoint origin = new NativePoint();
            if (!ClientToScreen(window, ref origin))
            {
                return;
            }
            // Rendering depends only on the text view's geometry and the diagnostic set (lastAnalyzedText
            // pins the text the offsets point into; the caret is deliberately excluded — moving it must
            // not redraw squiggles that did not change).
            string signature = client.Left + "," + client.Top + "," + client.Right + "," + client.Bottom
                + "|" + origin.X + "," + origin.Y + "|" + viewTop + "|" + viewLineHeight + "|" + diagnostics.Count
                + "|" + (lastAnalyzedText == null ? 0 : lastAnalyzedText.Length)
                + "|" + (settings.showInfoSquiggles ? "1" : "0");
            // Diagnostic positions are not in the key. A redraw after a new analysis comes from
            // Analyze clearing lastDrawSignature.
            if (string.Equals(signature, lastDrawSignature, StringComparison.Ordinal) && surface != null)
            {
                return;
            }
            EnsureSurface();
            // Win32 sizes are in device pixels but WPF sizes are in device-independent units. For
            // example, at 150% scaling a 1200-pixel client becomes 800 units wide.
            DpiScale dpi = VisualTreeHelper.GetDpi(surface);
            surface.Left = origin.X / dpi.DpiScaleX;
            surface.Top = origin.Y / dpi.DpiScaleY;
            surface.Width = clientWidth / dpi.DpiScaleX;
            surface.Height = clientHeight / dpi.DpiScaleY;
            canvas.Width = clientWidth / dpi.DpiScaleX;
            canvas.Height = clientHeight / dpi.DpiScaleY;
            // The canvas and hits are cleared together, so hits always matches what is drawn.
            canvas.Children.Clear();
            hits.Clear();
            for (int i = 0; i < diagnostics.Count; i++)
            {
                AnalysisDiagnostic diagnostic = diagnostics[i];
                // Info diagnostics are skipped when their squiggles are off, the same rule
                // FindDiagnosticAt uses.
                if (diagnostic.Severity == AnalysisSeverity.Info && !settings.showInfoSquiggles)
                {
                    continue;
                }
                int startLine;
                int startColumn;
                int endLine;
                int endColumn;
                if (!TryGetOffsets(text, diagnostic, out startLine, out startColumn, out endLine, out endColumn))
                {
                    continue;
                }
                for (int line = startLine; line <= endLine; line++)
                {
                    int left = line == startLine ? startColumn : 0;
                    int right = line == endLine ? endColumn : Math.Max(startColumn + 1, endColumn);
                    int leftX;
                    int leftY;
                    int rightX;
                    int rightY;
                    if (!host.TryGetPointOfLineColumn(line, left, out leftX, out leftY)
                        || !host.TryGetPointOfLineColumn(line, right, out rightX, out rightY))
                    {
                        // A line whose ends the host cannot map to points is skipped.
                        continue;
                    }
                    double cleft = leftX / dpi.DpiScaleX;
                    double cright = rightX / dpi.DpiScaleX;
                    // A span with zero or negative width still gets a 6-unit squiggle, so a
                    // diagnostic at a single point stays visible.
                    if (cright <= cleft)
                    {
                        cright = cleft + 6;
                    }
                    // Baseline drops just under the glyphs.
                    double cy = (leftY + viewLineHeight - 3) / dpi.DpiScaleY;
                    canvas.Children.Add(BuildSquiggle(cleft, cright, cy, ColorFor(diagnostic.Severity)));
                    // Hit boxes are in screen pixels. They run from half a line below the line's
                    // top to 2 pixels past its bottom.
                    hits.Add(new SquiggleHit
                    {
                        DiagnosticIndex = i,
                        Left = origin.X + (int)Math.Round(cleft * dpi.DpiScaleX),
                        Right = origin.X + (int)Math.Round(cright * dpi.DpiScaleX),
                        Top = origin.Y + leftY + viewLineHeight / 2,
                        Bottom = origin.Y + leftY + viewLineHeight + 2
                    });
                }
            }
            // The signature is stored after HideSurface clears it, so an empty result is not
            // rebuilt every tick.
            if (canvas.Children.Count == 0)
            {
                HideSurface();
                lastDrawSignature = signature;
                return;
            }
            if (surface != null)
            {
                if (!shown)
                {
                    surface.Show();
                    shown = true;
                }
                // An insertAfter of IntPtr.Zero is HWND_TOP, so each redraw raises the surface
                // without moving, resizing or activating it.
                SetWindowPos(new System.Windows.Interop.WindowInteropHelper(surface).Handle, IntPtr.Zero, 0, 0, 0, 0,
                    SwpNoSize | SwpNoMove | SwpNoActivate | SwpShowWindow);
            }
            lastDrawSignature = signature;
        }

        /// <summary>
        /// Converts both offsets to line and column and rejects a span whose end line comes before
        /// its start line.
        /// </summary>
        private static bool TryGetOffsets(string text, AnalysisDiagnostic diagnostic,
            out int startLine, out int startColumn, out int endLine, out int endColumn)
        {
            TextPositions.ToLineColumn(text, diagnostic.Start, out startLine, out startColumn);
            TextPositions.ToLineColumn(text, diagnostic.End, out endLine, out endColumn);
            return endLine >= startLine;
        }

        /// <summary>
        /// Steps 4 units to the right, alternating between 2.2 units above the baseline and the
        /// baseline itself. For example, left 10 and right 20 give x = 10, 14, 18, so the wave can
        /// stop just short of right.
        /// </summary>
        private static Polyline BuildSquiggle(double left, double right, double baseline, Color color)
        {
            PointCollection points = new PointCollection();
            bool peak = true;
            for (double x = left; x <= right; x += 4)
            {
                points.Add(new Point(x, peak ? baseline - 2.2 : baseline));
                peak = !peak;
            }
            return new Polyline
            {
                Points = points,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 1.2,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
        }

        /// <summary>
        /// Errors and warnings get fixed colors; Info and any other severity use the default.
        /// </summary>
        private static Color ColorFor(AnalysisSeverity severity)
        {
            switch (severity)
            {
                case AnalysisSeverity.Error:
                    return Color.FromRgb(229, 20, 0);
                case AnalysisSeverity.Warning:
                    // Darker ochre, so the wavy line stays readable on white editor backgrounds.
                    return Color.FromRgb(0xE9, 0xA7, 0x00);
                default:
                    return Color.FromRgb(30, 144, 255);
            }
        }

        /// <summary>
        /// Prefers the mouse: while the cursor is inside the client area, the mouse result is used
        /// even when it hits nothing. The caret is checked only when the cursor is outside. Any
        /// change of target or source restarts the delay and hides the tooltip.
        /// </summary>
        private void UpdateHover(string text)
        {
            if (!settings.showHover)
            {
                HideTooltip();
                return;
            }
            int index;
            int anchorX;
            int anchorY;
            bool fromMouse = TryGetMouseHit(out index, out anchorX, out anchorY);
            if (!fromMouse)
            {
                int caretLine;
                int caretColumn;
                if (!host.TryGetCaret(out caretLine, out caretColumn))
                {
                    HideTooltip();
                    return;
                }
                index = FindDiagnosticAt(TextPositions.ToOffset(text, caretLine, caretColumn));
                int caretHeight;
                // The tooltip anchors at the caret's screen point. If that cannot be read, this
                // tick ends without changing anything.
                if (index >= 0 && !host.TryGetCaretScreenPoint(out anchorX, out anchorY, out caretHeight))
                {
                    return;
                }
            }
            // With no target, the hover state is reset, so the delay starts fresh for the next
            // target.
            if (index < 0 || index >= diagnostics.Count)
            {
                HideTooltip();
                hoverDiagnostic = -1;
                hoverFromMouse = fromMouse;
                hoverSinceUtc = DateTime.MinValue;
                return;
            }
            if (index != hoverDiagnostic || fromMouse != hoverFromMouse)
            {
                hoverDiagnostic = index;
                hoverFromMouse = fromMouse;
                hoverSinceUtc = DateTime.UtcNow;
                HideTooltip();
            }
            if ((DateTime.UtcNow - hoverSinceUtc).TotalMilliseconds < HoverDelayMilliseconds)
            {
                return;
            }
            ShowTooltip(diagnostics[index], anchorX, anchorY);
        }

        /// <summary>
        /// Returns the first diagnostic whose range holds the offset, with both ends included, so a
        /// caret just past the end still matches.
        /// </summary>
        private int FindDiagnosticAt(int offset)
        {
            for (int i = 0; i < diagnostics.Count; i++)
            {
                AnalysisDiagnostic diagnostic = diagnostics[i];
                if (diagnostic.Severity == AnalysisSeverity.Info && !settings.showInfoSquiggles)
                {
                    continue;
                }
                if (offset >= diagnostic.Start && offset <= diagnostic.End)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns false only if the cursor or window data cannot be read or the cursor is outside
        /// the client area. Otherwise it returns true, with either the first matching hit box's
        /// index and top-left corner, or index -1 and the cursor position.
        /// </summary>
        private bool TryGetMouseHit(out int index, out int x, out int y)
        {
            index = -1;
            x = 0;
            y = 0;
            NativePoint cursor;
            if (!GetCursorPos(out cursor))
            {
                return false;
            }
            IntPtr window = host.WindowHandle;
            NativeRect client;
            if (window == IntPtr.Zero || !GetClientRect(window, out client))
            {
                return false;
            }
            NativePoint origin = new NativePoint();
            if (!ClientToScreen(window, ref origin))
            {
                return false;
            }
            int width = Math.Max(1, client.Right - client.Left);
            int height = Math.Max(1, client.Bottom - client.Top);
            if (cursor.X < origin.X || cursor.Y < origin.Y || cursor.X > origin.X + width || cursor.Y > origin.Y + height)
            {
                return false;
            }
            for (int i = 0; i < hits.Count; i++)
            {
                SquiggleHit candidate = hits[i];
                // Pointing at the line under the wave counts as well as at the wave itself.
                if (cursor.X >= candidate.Left && cursor.X <= candidate.Right && cursor.Y >= candidate.Top
                    && cursor.Y <= candidate.Bottom)
                {
                    index = candidate.DiagnosticIndex;
                    x = candidate.Left;
                    y = candidate.Top;
                    return true;
                }
            }
            x = cursor.X;
            y = cursor.Y;
            return true;
        }

        /// <summary>
        /// Builds the text from severity and rule title, the message, the catalog description in
        /// the current language, and a Ctrl+. hint for fixable diagnostics other than select-star.
        /// Its width is clamped to 180–460 units.
        /// </summary>
        private void ShowTooltip(AnalysisDiagnostic diagnostic, int x, int y)
        {
            if (diagnostic == null)
            {
                return;
            }
            EnsureTooltip();
            string severity = diagnostic.Severity == AnalysisSeverity.Error
                ? LocalizationManager.T("Error")
                : diagnostic.Severity == AnalysisSeverity.Warning ? LocalizationManager.T("Warning") : LocalizationManager.T("Info");
            RuleDefinition definition = RuleCatalog.Find(diagnostic.RuleId);
            string description = definition == null ? null : (LocalizationManager.IsChinese ? definition.DescriptionZh : definition.DescriptionEn);
            string body = severity + " · " + AnalysisResultsBroker.RuleTitle(diagnostic.RuleId) + Environment.NewLine + diagnostic.Message;
            if (!string.IsNullOrWhiteSpace(description))
            {
                body += Environment.NewLine + Environment.NewLine + description;
            }
            if (QuickFixService.CanFix(diagnostic) && !string.Equals(diagnostic.RuleId, "select-star", StringComparison.OrdinalIgnoreCase))
            {
                body += Environment.NewLine + Environment.NewLine + LocalizationManager.T("Ctrl+. applies this fix.");
            }
            tipText.Text = body;
            tipBorder.Measure(new Size(460, double.PositiveInfinity));
            double width = Math.Min(460, Math.Max(180, tipBorder.DesiredSize.Width));
            double height = tipBorder.DesiredSize.Height;
            DpiScale dpi = VisualTreeHelper.GetDpi(tip);
            double left = x / dpi.DpiScaleX;
            // The tip's bottom sits 10 pixels above the anchor. For example, anchor y 500 at 100%
            // with a tip 60 high gives a top of 430; anchors near the top clamp to 0.
            double top = Math.Max(0, (y - 10) / dpi.DpiScaleY - height);
            string signature = diagnostic.Start + ":" + diagnostic.Length + "|" + body.GetHashCode() + "|" + left + ":" + top
                + ":" + width + ":" + height;
            // An unchanged visible tip is not repositioned or raised again.
            if (string.Equals(signature, lastTipSignature, StringComparison.Ordinal) && tip.IsVisible)
            {
                return;
            }
            lastTipSignature = signature;
            tip.Left = left;
            tip.Top = top;
            tip.Width = width;
            tip.Height = height;
            if (!tip.IsVisible)
            {
                tip.Show();
            }
            SetWindowPos(new System.Windows.Interop.WindowInteropHelper(tip).Handle, IntPtr.Zero, 0, 0, 0, 0,
                SwpNoSize | SwpNoMove | SwpNoActivate | SwpShowWindow);
        }

        /// <summary>
        /// Creates the surface once. Show followed by Hide makes the native handle exist so its
        /// extended style can be set to click-through, non-activating tool window.
        /// </summary>
        private void EnsureSurface()
        {
            if (surface != null)
            {
                return;
            }
            canvas = new Canvas { Background = Brushes.Transparent, IsHitTestVisible = false, ClipToBounds = true };
            surface = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = ResizeMode.NoResize,
                Focusable = false,
                IsHitTestVisible = false,
                Content = canvas
            };
            surface.Show();
            surface.Hide();
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(surface).Handle;
            int exStyle = GetWindowLong(handle, GwlExStyle);
            SetWindowLong(handle, GwlExStyle, exStyle | WsExTransparent | WsExNoActivate | WsExToolWindow);
        }

        /// <summary>
        /// Created and styled once like the surface, but Topmost; the text wraps at 400 units.
        /// </summary>
        private void EnsureTooltip()
        {
            if (tip != null)
            {
                return;
            }
            tipText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                FontSize = 12d,
                MaxWidth = 400
            };
            tipBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 255, 225)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(158, 158, 158)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 6, 8, 6),
                Child = tipText
            };
            tip = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = ResizeMode.NoResize,
                Focusable = false,
                IsHitTestVisible = false,
                Topmost = true,
                Content = tipBorder
            };
            tip.Show();
            tip.Hide();
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(tip).Handle;
            int exStyle = GetWindowLong(handle, GwlExStyle);
            SetWindowLong(handle, GwlExStyle, exStyle | WsExTransparent | WsExNoActivate | WsExToolWindow);
        }

        private void HideTooltip()
        {
            // Clearing this makes the next ShowTooltip reapply size and position.
            lastTipSignature = null;
            if (tip != null && tip.IsVisible)
            {
                tip.Hide();
            }
        }

        private void HideSurface()
        {
            if (surface != null && shown)
            {
                surface.Hide();
                shown = false;
            }
            // Cleared even when nothing was shown, so the next DrawIfNeeded redraws.
            lastDrawSignature = null;
        }

        private void HideAll()
        {
            HideSurface();
            HideTooltip();
        }

        /// <summary>
        /// Safe to call repeatedly, and the flag makes any queued tick return at once. Each window
        /// is closed separately with exceptions ignored, so one failure does not keep the other
        /// open.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            timer.Stop();
            try
            {
                if (surface != null)
                {
                    surface.Close();
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (tip != null)
                {
                    tip.Close();
                }
            }
            catch (Exception)
            {
            }
            surface = null;
            tip = null;
        }

        /// <summary>
        /// One screen-pixel box per drawn segment, pointing into diagnostics by index.
        /// </summary>
        private sealed class SquiggleHit
        {
            public int DiagnosticIndex;
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private const int GwlExStyle = -20;
        private const int WsExTransparent = 0x20;
        private const int WsExNoActivate = 0x08000000;
        private const int WsExToolWindow = 0x80;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out NativePoint point);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height,
            uint flags);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr window, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr window, ref NativePoint point);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr window, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr window, int index, int value);

        private const uint SwpShowWindow = 0x0040;

        /// <summary>
        /// Sequential int fields shaped like the user32 POINT and RECT that the calls above fill.
        /// </summary>
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
