/*
 * Adapts a Visual Studio text view and its buffer to the editor-host interface, turning each
 * caret, selection, text, edit, coordinate and viewport query into calls on the view or its
 * buffer. Every query reports success as a bool with zeroed or empty out values on failure,
 * treating any nonzero HRESULT or caught exception as failure. Coordinate methods go from view
 * line and column to client pixels, and the caret path also goes on to screen pixels through
 * user32. Disposal only sets a flag, which the caret queries check before touching the view.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace MSSQLTool.Editor.TextManager
{
    internal sealed class TextManagerEditorHost : IEditorHost, IDisposable
    {
        /// <summary>
        /// Win32 scroll-bar selector for the vertical bar, passed to GetScrollInfo so that scroll
        /// units count lines.
        /// </summary>
        private const int SB_VERT = 1;

        private readonly IVsTextView view;
        private readonly EditorCapabilities capabilities;
        /// <summary>
        /// Set by Dispose; only TryGetCaret and TryGetCaretScreenPoint consult it.
        /// </summary>
        private bool disposed;

        public TextManagerEditorHost(IVsTextView view, EditorCapabilities capabilities)
        {
            this.view = view ?? throw new ArgumentNullException(nameof(view));
            // A null capabilities argument is replaced by a default instance, so Capabilities
            // never returns null.
            this.capabilities = capabilities ?? new EditorCapabilities();
        }

        public EditorCapabilities Capabilities => capabilities;

        public IntPtr WindowHandle
        {
            get
            {
                // Any exception from the view becomes IntPtr.Zero, so callers must treat a zero
                // handle as no window.
                try { return view.GetWindowHandle(); }
                catch (System.Exception) { return IntPtr.Zero; }
            }
        }

        public bool TryGetCaret(out int line, out int column)
        {
            line = 0;
            column = 0;
            if (disposed)
            {
                return false;
            }

            try
            {
                // A nonzero HRESULT from GetCaretPos returns false, though line and column may
                // already hold whatever the call wrote.
                return view != null && view.GetCaretPos(out line, out column) == 0;
            }
            catch (System.Exception) { return false; }
        }

        public bool TryGetSelection(out EditorSelection selection)
        {
            selection = default;
            try
            {
                if (view == null)
                {
                    return false;
                }

                int startLine;
                int startColumn;
                int endLine;
                int endColumn;
                // The selection is copied only when the call returns S_OK (0); the order of the
                // four coordinates follows the view's GetSelection.
                if (view.GetSelection(out startLine, out startColumn, out endLine, out endColumn) != 0)
                {
                    return false;
                }

                selection = new EditorSelection(startLine, startColumn, endLine, endColumn);
                return true;
            }
            catch (System.Exception) { return false; }
        }

        public bool TryReadAllText(out string text)
        {
            text = string.Empty;
            try
            {
                IVsTextLines buffer;
                if (view.GetBuffer(out buffer) != 0 || buffer == null)
                {
                    return false;
                }

                int lastLine;
                int lastIndex;
                // GetLastLineIndex gives the final line and the index just past its last
                // character, e.g. lines "a", "bc", "abc" give 2 and 3, so the span from (0,0)
                // covers the whole buffer.
                if (buffer.GetLastLineIndex(out lastLine, out lastIndex) != 0)
                {
                    return false;
                }

                return buffer.GetLineText(0, 0, lastLine, lastIndex, out text) == 0;
            }
            catch (Exception)
            {
                // Reset because GetLineText may have written a partial value before the exception.
                text = string.Empty;
                return false;
            }
        }

        public bool TryGetLineText(int line, out string text)
        {
            text = string.Empty;
            try
            {
                IVsTextLines buffer;
                if (view.GetBuffer(out buffer) != 0 || buffer == null)
                {
                    return false;
                }

                int lineLength;
                // The line length bounds the span so that GetLineText reads from column 0 to the
                // line's end.
                if (buffer.GetLengthOfLine(line, out lineLength) != 0)
                {
                    return false;
                }

                return buffer.GetLineText(line, 0, line, lineLength, out text) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool TryReplace(int startLine, int startColumn, int endLine, int endColumn, string text, string description)
        {
            if (view == null)
            {
                return false;
            }

            IVsTextLines buffer;
            // This lookup sits outside the try block, so an exception here reaches the caller
            // instead of becoming false.
            if (view.GetBuffer(out buffer) != 0 || buffer == null)
            {
                return false;
            }

            IntPtr textPtr = IntPtr.Zero;
            try
            {
                // A null text becomes an empty replacement, which removes the range.
                string replacement = text ?? string.Empty;
                // ReplaceLines takes a raw UTF-16 pointer and a character count, so the string is
                // copied into COM task memory; replacement.Length is that count in UTF-16 units.
                textPtr = Marshal.StringToCoTaskMemUni(replacement);
                TextSpan[] changedSpan = new TextSpan[1];
                return buffer.ReplaceLines(startLine, startColumn, endLine, endColumn,
                    textPtr, replacement.Length, changedSpan) == 0;
            }
            catch (Exception ex)
            {
                // Failures are reported with the caller's description before false is returned;
                // HRESULT failures take the plain false path and are not reported.
                FeatureDiagnostics.Report("Editor host", "The edit could not be applied: " + description, ex);
                return false;
            }
            finally
            {
                if (textPtr != IntPtr.Zero)
                {
                    // Runs on success, failure and exception alike, so the unmanaged copy is
                    // always freed once allocated.
                    Marshal.FreeCoTaskMem(textPtr);
                }
            }
        }

        public bool TryGetCaretScreenPoint(out int x, out int y, out int lineHeight)
        {
            x = 0;
            y = 0;
            lineHeight = 0;
            if (disposed)
            {
                return false;
            }

            try
            {
                if (view == null)
                {
                    return false;
                }

                int line;
                int column;
                // Reuses TryGetCaret so the disposed check and HRESULT handling match the plain
                // caret query.
                if (!TryGetCaret(out line, out column))
                {
                    return false;
                }

                POINT[] point = new POINT[1];
                // GetPointOfLineColumn returns coordinates relative to the view's client area,
                // which ClientToScreen below converts.
                if (view.GetPointOfLineColumn(line, column, point) != 0)
                {
                    return false;
                }

                if (view.GetLineHeight(out lineHeight) != 0 || lineHeight <= 0)
                {
                    // When the view cannot report a positive height, 18 pixels is used so callers
                    // still get a usable line height.
                    lineHeight = 18;
                }

                IntPtr window = view.GetWindowHandle();
                NativePoint screen = new NativePoint { X = point[0].x, Y = point[0].y };
                // If the conversion fails, false is returned while lineHeight keeps the value
                // already set.
                if (!ClientToScreen(window, ref screen))
                {
                    return false;
                }

                x = screen.X;
                y = screen.Y;
                return true;
            }
            catch (System.Exception) { return false; }
        }

        public bool TryGetPointOfLineColumn(int line, int column, out int x, out int y)
        {
            x = 0;
            y = 0;
            try
            {
                if (view == null)
                {
                    return false;
                }

                POINT[] point = new POINT[1];
                if (view.GetPointOfLineColumn(line, column, point) != 0)
                {
                    return false;
                }

                // Unlike TryGetCaretScreenPoint, these stay client-relative and are not converted
                // to screen coordinates.
                x = point[0].x;
                y = point[0].y;
                return true;
            }
            catch (System.Exception) { return false; }
        }

        public bool TryGetViewport(out int firstVisibleLine, out int visibleLines, out int lineHeight)
        {
            firstVisibleLine = 0;
            visibleLines = 0;
            lineHeight = 0;

            try
            {
                if (view == null)
                {
                    return false;
                }

                if (view.GetLineHeight(out lineHeight) != 0 || lineHeight <= 0)
                {
                    lineHeight = 18;
                }

                int minUnit;
                int maxUnit;
                int visibleUnits;
                int firstUnit;
                // Scroll units are taken as lines: firstUnit is the top visible line and
                // visibleUnits the count, raised to at least 1.
                if (view.GetScrollInfo(SB_VERT, out minUnit, out maxUnit, out visibleUnits, out firstUnit) == 0)
                {
                    firstVisibleLine = firstUnit;
                    visibleLines = Math.Max(1, visibleUnits);
                    return true;
                }

                NativeRect rectangle;
                // When scroll info is unavailable, the count comes from the client height;
                // firstVisibleLine stays 0 on this path.
                if (!GetClientRect(view.GetWindowHandle(), out rectangle))
                {
                    return false;
                }

                // Integer division drops a partial line, e.g. a 400-pixel client area at 18 pixels
                // per line gives 22; Math.Max keeps at least 1.
                visibleLines = Math.Max(1, (rectangle.Bottom - rectangle.Top) / lineHeight);
                return true;
            }
            catch (System.Exception) { return false; }
        }

        public bool TryNavigateTo(int line, int column)
        {
            try
            {
                if (view == null)
                {
                    return false;
                }

                if (view.SetCaretPos(line, column) != 0)
                {
                    return false;
                }

                // A zero-width span at the new caret lets EnsureSpanVisible scroll just enough to
                // show that position.
                TextSpan span = new TextSpan { iStartLine = line, iStartIndex = column, iEndLine = line, iEndIndex = column };
                // The HRESULTs of EnsureSpanVisible and SendExplicitFocus are ignored; only a
                // SetCaretPos failure returns false.
                view.EnsureSpanVisible(span);
                view.SendExplicitFocus();
                return true;
            }
            catch (System.Exception) { return false; }
        }

        [DllImport("user32.dll", EntryPoint = "GetClientRect")]
        private static extern bool GetClientRect(IntPtr window, out NativeRect rect);

        [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
        private static extern bool ClientToScreen(IntPtr window, ref NativePoint point);

        /// <summary>
        /// Fields follow the Win32 RECT order, and structs are laid out sequentially, so
        /// GetClientRect fills them directly.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Matches the Win32 POINT layout that ClientToScreen reads and rewrites in place.
        /// </summary>
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        public void Dispose()
        {
            // The view is not released or altered here; only the flag changes.
            disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
