/*
 * Computes the completion popup's screen bounds next to the caret within the given work area. It
 * places the popup below or above the caret line, limits the width and height to the space
 * available, and keeps the whole popup on screen.
 */
using System;
using System.Drawing;
namespace MSSQLTool.Completion
{
    internal static class CompletionPopupPlacement
    {
        internal const int Gap = 4;
        internal const int MinimumUsableHeight = 120;
        internal const int MinimumUsableWidth = 320;
        internal static CompletionPopupLayout Resolve(Rectangle workArea,
            Size preferred, Size preferredMinimum, Point caretPoint, int lineHeight)
        {
            int caretHeight = Math.Max(1, lineHeight);
            int width = Math.Max(1, Math.Min(preferred.Width, workArea.Width));
            int minimumWidth = Math.Min(preferredMinimum.Width, width);
            int below = caretPoint.Y + caretHeight + Gap;
            int belowSpace = workArea.Bottom - below;
            int aboveSpace = caretPoint.Y - Gap - workArea.Top;
            bool normallyBelowFits = belowSpace >= MinimumUsableHeight;
            bool normallyAboveFits = aboveSpace >= MinimumUsableHeight;
            // If exactly one side has 120 px, that side wins; otherwise the larger side wins, and
            // ties go below. Example: belowSpace 80 and aboveSpace 300 places the popup above.
            bool placeBelow = normallyBelowFits != normallyAboveFits
                ? normallyBelowFits : belowSpace >= aboveSpace;
            int available = Math.Max(0, placeBelow ? belowSpace : aboveSpace);
            // With no space left on the chosen side, height first falls back to the preferred
            // height and is then cut to 1 by the next line.
            int height = Math.Max(1, Math.Min(preferred.Height,
                available > 0 ? available : preferred.Height));
            if (height > available) height = Math.Max(1, available);
            int minimumHeight = Math.Min(preferredMinimum.Height, height);
            // The minimum height is raised to 120 px but never above the chosen height, so the
            // user cannot shrink the popup below a usable size.
            if (minimumHeight < MinimumUsableHeight)
                minimumHeight = Math.Min(MinimumUsableHeight, height);
            int y = placeBelow ? below : caretPoint.Y - Gap - height;
            // The popup is clamped into the work area vertically, and a caret near the right edge
            // moves it left so it stays visible.
            y = Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - height));
            int x = Math.Max(workArea.Left,
                Math.Min(caretPoint.X, workArea.Right - width));
            return new CompletionPopupLayout
            {
                Location = new Point(x, y),
                Size = new Size(width, height),
                MinimumSize = new Size(minimumWidth, minimumHeight)
            };
        }
    }

    /// <summary>Screen bounds chosen for the completion popup.</summary>
    internal sealed class CompletionPopupLayout
    {
        public Point Location { get; set; }
        public Size Size { get; set; }
        public Size MinimumSize { get; set; }
    }
}
