/*
 * Draws translucent rounded rectangles behind the text spans that SqlPromptHighlightAnalyzer picks
 * for the current caret. They sit in a transparent, click-through, non-activating WPF window laid
 * over the editor's client area. A background timer calls Update every 90 ms, and Update hides the
 * overlay in these cases: another adornment is active, the completion list is open, another
 * process owns the foreground window, the text is empty, or a scroll happened in the last 200 ms.
 * Spans are analyzed again only when the text or caret offset changes. Render runs only after such
 * a change, on a forced refresh, while hidden, or when the geometry signature differs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MSSQLTool.Editor;
using MSSQLTool.Editor.Vs2022;
using WPF = System.Windows;
using WinMedia = System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MSSQLTool.Completion
{
    /// <summary>
    /// SQL Prompt型の非採用ハイライト表示。候補一覧が出ている間は補完Popupと
    /// 重なるため描画しない。対象一致は署名でキャッシュし、キャレットが
    /// 対象外の時は既存表示だけを消す。
    /// </summary>
    internal sealed class SqlPromptHighlightOverlay : IDisposable
    {
        private const int GwlExStyle = -20;
        private const int WsExTransparent = 0x00000020;
        private const int WsExNoActivate = 0x08000000;
        private const int WsExToolWindow = 0x00000080;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpShowWindow = 0x0040;

        private readonly IVsTextView textView;
        private readonly Func<bool> completionVisible;
        private readonly IEditorHost host;
        private readonly DispatcherTimer timer;
        private WPF.Window window;
        private System.Windows.Controls.Canvas canvas;
        /// <summary>
        /// Text and caret offset from the last analysis; a change in either runs the analyzer
        /// again.
        /// </summary>
        private string lastText;
        private int lastCaret = -1;
        private List<HighlightSpan> spans = new List<HighlightSpan>();
        private bool shown;
        /// <summary>
        /// Limits per-rectangle debug logging to the first render after each new analysis.
        /// </summary>
        private bool loggedRects;
        /// <summary>
        /// The geometry signature of the last render. Hide sets it to null so that the next pass
        /// redraws.
        /// </summary>
        private string lastGeometry;
        /// <summary>
        /// The first visible line seen on the previous tick. int.MinValue means nothing has been
        /// seen yet, so the first reading does not count as a scroll.
        /// </summary>
        private int lastFirstVisible = int.MinValue;
        private DateTime lastScrollUtc = DateTime.MinValue;
        private bool disposed;

        public SqlPromptHighlightOverlay(IVsTextView textView, Func<bool> completionVisible, IEditorHost host = null)
        {
            this.textView = textView;
            // A null callback is treated as the completion list never being visible.
            this.completionVisible = completionVisible ?? (() => false);
            this.host = host;
            // Background priority makes each tick wait behind input and rendering work on the
            // dispatcher.
            timer = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(90) };
            timer.Tick += (_, __) => Update(false);
            timer.Start();
        }

        /// <summary>
        /// Forces a render even when the geometry signature is unchanged.
        /// </summary>
        public void Refresh() => Update(true);

        private void Update(bool forceRender)
        {
            if (disposed) return;
            if (RelatedHighlightActivation.IsAdornmentActive)
            {
                Hide();
                return;
            }
            try
            {
                if (textView == null) { Hide(); return; }
                if (completionVisible()) { Hide(); return; }

                IntPtr editor = textView.GetWindowHandle();
                IntPtr foreground = GetForegroundWindow();
                if (foreground == IntPtr.Zero || editor == IntPtr.Zero) { Hide(); return; }
                // The overlay is drawn only while the foreground window belongs to this process,
                // so it does not stay over other applications.
                GetWindowThreadProcessId(foreground, out uint fgPid);
                uint currentPid = (uint)Process.GetCurrentProcess().Id;
                if (fgPid != currentPid) { Hide(); return; }

                if (textView.GetCaretPos(out int caretLine, out int caretColumn) != Microsoft.VisualStudio.VSConstants.S_OK)
                {
                    Hide();
                    return;
                }
                string text = ReadText();
                if (string.IsNullOrEmpty(text)) { Hide(); return; }
                // Converts the caret's line and column to a character offset in the full text,
                // which is what the analyzer takes.
                int caret = OffsetOf(text, caretLine, caretColumn);
                if (!string.Equals(text, lastText, StringComparison.Ordinal) || caret != lastCaret)
                {
                    lastText = text;
                    lastCaret = caret;
                    spans = SqlPromptHighlightAnalyzer.Analyze(text, caret);
                    loggedRects = false;
                    // New spans always need drawing, whatever the geometry.
                    forceRender = true;
                    MSSQLToolPackage._logger?.Debug(
                        $"SQL-HIGHLIGHT scan line={caretLine} column={caretColumn} caret={caret} spans={spans.Count}");
                    if (spans.Count == 0) { Hide(); return; }
                }
                // Catches an unchanged text and caret whose earlier analysis found no spans.
                if (spans.Count == 0) { Hide(); return; }
                if (host != null && host.TryGetViewport(
                        out int viewportFirst, out _, out _))
                {
                    // スクロール直後は古い行位置を塗らない。最初の変化で
                    // 専用の再走査遅延を開始し、その下限を超えた位置だけ描画する。
                    if (lastFirstVisible != int.MinValue && viewportFirst != lastFirstVisible)
                        lastScrollUtc = DateTime.UtcNow;
                    lastFirstVisible = viewportFirst;
                    // For example, a scroll seen at 0 ms keeps the overlay hidden on the ticks at
                    // 90 and 180 ms. The tick at 270 ms may draw again.
                    if ((DateTime.UtcNow - lastScrollUtc).TotalMilliseconds
                        < 200)
                    {
                        Hide();
                        return;
                    }
                }
                // Compares the window, scroll, line height and caret state with the last render,
                // so an unchanged view is not repainted on every tick.
                string geometry = BuildGeometrySignature(editor, caretLine, caretColumn);
                if (!forceRender && shown
                    && string.Equals(geometry, lastGeometry, StringComparison.Ordinal))
                    return;
                Render(text, caretLine);
                lastGeometry = geometry;
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "SQL Prompt highlight overlay failed.");
                Hide();
            }
        }

        /// <summary>
        /// 可視窓・スクロール位置・行高・キャレット・表示状態の署名。
        /// 行テキストが不変かつ幾何も不変なら再描画しない。
        /// スクロールで幾何が変われば塗り位置を追従させる。
        /// </summary>
        private string BuildGeometrySignature(IntPtr editor, int caretLine, int caretColumn)
        {
            if (!GetClientRect(editor, out NativeRect clientRect)) return string.Empty;
            int logicalLeft = 0;
            int logicalTop = 0;
            int lineHeight = 0;
            try
            {
                // Prefers the host's viewport values. Otherwise it falls back to the text view's
                // scroll info and line height, and leaves zeros if those calls throw.
                if (host == null
                    || !host.TryGetViewport(out logicalTop, out _, out lineHeight))
                {
                    textView.GetScrollInfo(1, out _, out _, out logicalTop, out logicalLeft);
                    textView.GetLineHeight(out lineHeight);
                }
            }
            catch (Exception) { }
            return
                $"{clientRect.Left},{clientRect.Top},{clientRect.Right},{clientRect.Bottom}|" +
                $"{logicalLeft}|{logicalTop}|{lineHeight}|" +
                $"{caretLine}|{caretColumn}|{(shown ? "1" : "0")}";
        }

        private string ReadText()
        {
            if (host != null)
            {
                // When a host is present, only its text is used. A failed read yields empty text,
                // which Update treats as nothing to show.
                return host.TryReadAllText(out string hostText) ? hostText : string.Empty;
            }
            if (textView.GetBuffer(out IVsTextLines buffer) != Microsoft.VisualStudio.VSConstants.S_OK ||
                buffer == null)
                return string.Empty;
            if (buffer.GetLastLineIndex(out int lastLine, out int lastColumn) != Microsoft.VisualStudio.VSConstants.S_OK)
                return string.Empty;
            return buffer.GetLineText(0, 0, lastLine, lastColumn, out string text) == Microsoft.VisualStudio.VSConstants.S_OK
                ? text
                : string.Empty;
        }

        private void Render(string text, int caretLine)
        {
            EnsureWindow();
            if (window == null) return;
            IntPtr editor = textView.GetWindowHandle();
            if (!GetClientRect(editor, out NativeRect clientRect)) return;
            NativePoint origin = new NativePoint();
            if (!ClientToScreen(editor, ref origin)) return;
            int clientWidth = Math.Max(1, clientRect.Right - clientRect.Left);
            int clientHeight = Math.Max(1, clientRect.Bottom - clientRect.Top);
            // Max(1, …) turns a zero or negative size into 1, so this check hides the overlay for
            // a collapsed or invalid client area.
            if (clientWidth <= 1 || clientHeight <= 1)
            {
                Hide();
                return;
            }
            // Win32 coordinates are physical pixels while WPF positions are device-independent
            // units, so each value is divided by the DPI scale. At 150 percent, a client width of
            // 300 pixels becomes 200.
            WPF.DpiScale dpi = WinMedia.VisualTreeHelper.GetDpi(window);
            window.Left = origin.X / dpi.DpiScaleX;
            window.Top = origin.Y / dpi.DpiScaleY;
            window.Width = clientWidth / dpi.DpiScaleX;
            window.Height = clientHeight / dpi.DpiScaleY;
            canvas.Children.Clear();
            canvas.Width = clientWidth / dpi.DpiScaleX;
            canvas.Height = clientHeight / dpi.DpiScaleY;
            if (textView.GetLineHeight(out int lineHeight) != Microsoft.VisualStudio.VSConstants.S_OK || lineHeight <= 0)
                lineHeight = Math.Max(16, (int)(18 * dpi.DpiScaleY));
            int[] lineStarts = BuildLineStarts(text);
            foreach (HighlightSpan span in spans)
            {
                // Maps the span's start and end offsets to line and column. A span outside the
                // text is skipped.
                if (!ToLineColumn(lineStarts, text.Length, span.Start, out int line, out int startColumn)) continue;
                if (!ToLineColumn(lineStarts, text.Length, span.Start + span.Length, out int endLine, out int endColumn)) continue;
                // A span over several lines gets one rectangle per line: the first line from its
                // start column, middle lines in full, and the last line up to its end column.
                for (int current = line; current <= endLine; current++)
                {
                    int first = current == line ? startColumn : 0;
                    int last = current == endLine ? endColumn : LineLength(text, lineStarts, current);
                    if (last <= first) continue;
                    POINT[] start = new POINT[1];
                    POINT[] end = new POINT[1];
                    if (textView.GetPointOfLineColumn(current, first, start) != Microsoft.VisualStudio.VSConstants.S_OK ||
                        textView.GetPointOfLineColumn(current, last, end) != Microsoft.VisualStudio.VSConstants.S_OK)
                        continue;
                    // Rows whose top edge falls outside the client rectangle's vertical range are
                    // not drawn.
                    if (start[0].y < clientRect.Top || start[0].y >= clientRect.Bottom) continue;
                    double x = start[0].x / dpi.DpiScaleX;
                    double y = start[0].y / dpi.DpiScaleY;
                    double right = end[0].x / dpi.DpiScaleX;
                    if (right <= x) continue;
                    Rectangle mark = new Rectangle
                    {
                        Width = right - x,
                        Height = lineHeight / dpi.DpiScaleY,
                        Fill = CreateFill(),
                        IsHitTestVisible = false,
                        RadiusX = 2,
                        RadiusY = 2,
                    };
                    System.Windows.Controls.Canvas.SetLeft(mark, x);
                    System.Windows.Controls.Canvas.SetTop(mark, y);
                    canvas.Children.Add(mark);
                    if (!loggedRects)
                    {
                        MSSQLToolPackage._logger?.Debug(
                            $"SQL-HIGHLIGHT rect span={span.Start}:{span.Length} line={current} cols={first}-{last} " +
                            $"client=({start[0].x},{start[0].y})-({end[0].x},{end[0].y}) dip=({x},{y})-({right},{y + lineHeight / dpi.DpiScaleY})");
                    }
                }
            }
            // Hides the overlay when every span fell outside the visible area.
            if (canvas.Children.Count == 0)
            {
                Hide();
                return;
            }
            if (!shown)
            {
                window.Show();
                shown = true;
            }
            // On every render, the window is raised in z-order without moving, resizing or
            // activating it.
            SetWindowPos(new WindowInteropHelper(window).Handle,
                IntPtr.Zero, 0, 0, 0, 0,
                SwpNoSize | SwpNoMove | SwpNoActivate | SwpShowWindow);
            MSSQLToolPackage._logger?.Debug(
                $"SQL-HIGHLIGHT render rects={canvas.Children.Count} bounds=({window.Left},{window.Top},{window.Width},{window.Height})");
            loggedRects = true;
        }

        private static WinMedia.SolidColorBrush CreateFill()
        {
            // 背景だけを塗る。前景文字には一切触れない。
            WinMedia.Color c = RelatedHighlightPalette.Block;
            // An alpha of 100 out of 255 keeps the palette color translucent. Freezing makes the
            // brush immutable, so WPF does not track changes on it.
            var brush = new WinMedia.SolidColorBrush(WinMedia.Color.FromArgb(100, c.R, c.G, c.B));
            brush.Freeze();
            return brush;
        }

        private void EnsureWindow()
        {
            if (window != null) return;
            canvas = new System.Windows.Controls.Canvas
            {
                Background = WinMedia.Brushes.Transparent,
                IsHitTestVisible = false,
                ClipToBounds = true,
            };
            window = new WPF.Window
            {
                WindowStyle = WPF.WindowStyle.None,
                AllowsTransparency = true,
                Background = WinMedia.Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = WPF.ResizeMode.NoResize,
                Focusable = false,
                IsHitTestVisible = false,
                Content = canvas,
            };
            // Showing and then hiding the window once creates its native handle, which the style
            // change needs. The added extended styles let mouse input pass through, keep the
            // window from taking activation, and keep it out of the task switcher.
            window.Show();
            window.Hide();
            IntPtr handle = new WindowInteropHelper(window).Handle;
            int styles = GetWindowLong(handle, GwlExStyle);
            SetWindowLong(handle, GwlExStyle, styles | WsExTransparent | WsExNoActivate | WsExToolWindow);
        }

        private void Hide()
        {
            if (window != null && shown)
            {
                window.Hide();
                shown = false;
            }
            // 次の描画で必ず再計算させる。
            lastGeometry = null;
        }

        public void Dispose()
        {
            if (disposed) return;
            // After this, Update returns at once, so timer ticks that are already queued do
            // nothing.
            disposed = true;
            timer.Stop();
            if (window != null)
            {
                try { window.Close(); } catch (Exception) { }
                window = null;
            }
        }

        private static int OffsetOf(string text, int line, int column)
        {
            int offset = 0;
            for (int current = 0; current < line && offset < text.Length; current++)
            {
                int end = text.IndexOf('\n', offset);
                if (end < 0) break;
                offset = end + 1;
            }
            return Math.Min(text.Length, offset + Math.Max(0, column));
        }

        private static int[] BuildLineStarts(string text)
        {
            // The offset where each line begins: "ab\ncd" gives [0, 3].
            List<int> starts = new List<int> { 0 };
            for (int i = 0; i < text.Length; i++)
                if (text[i] == '\n') starts.Add(i + 1);
            return starts.ToArray();
        }

        private static bool ToLineColumn(int[] lineStarts, int textLength, int offset, out int line, out int column)
        {
            line = 0;
            column = 0;
            if (offset < 0 || offset > textLength || lineStarts.Length == 0) return false;
            line = Array.BinarySearch(lineStarts, offset);
            if (line < 0) line = (~line) - 1;
            if (line < 0) line = 0;
            column = offset - lineStarts[line];
            return true;
        }

        private static int LineLength(string text, int[] lineStarts, int line)
        {
            int start = lineStarts[line];
            int end = line + 1 < lineStarts.Length ? lineStarts[line + 1] - 1 : text.Length;
            return Math.Max(0, end - start);
        }

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr window, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr window, ref NativePoint point);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr window, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr window, int index, int value);


        /// <summary>
        /// The field order matches the Win32 RECT structure that GetClientRect fills.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// The field order matches the Win32 POINT structure that ClientToScreen converts in place.
        /// </summary>
        private struct NativePoint
        {
            public int X;
            public int Y;
        }
    }
}
