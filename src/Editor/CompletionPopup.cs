/*
 * Keeps a window in step with a CompletionSession. Every Changed event runs Follow, which reads
 * the items, selection and context, works out the scroll position and the signature and detail
 * texts, and sizes and places the window through CompletionPopupPlacement. OnPaint draws only from
 * the state that Follow left behind. RowAt runs the same row arithmetic in reverse, so a mouse
 * position maps back to an item index for Select and Commit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MSSQLTool.Completion;

namespace MSSQLTool.Editor
{
    /// <summary>
    /// A CompletionSession's list on screen: a borderless window that never takes focus from the
    /// editor, placed above or below the caret, painted in the completion.* colours. The signature
    /// of the built-in function whose arguments are being written stands above the items, the
    /// selected item's detail below them. A click selects, a double-click commits.
    /// </summary>
    internal sealed class CompletionPopup : Form
    {
        /// <summary>
        /// Painting, height sizing and hit-testing all use this row height, so they stay in step.
        /// </summary>
        private const int RowHeight = 18;
        private const int PopupWidth = 420;
        /// <summary>
        /// Win32 extended styles: topmost, tool window (kept off the taskbar and Alt+Tab), and no
        /// activation. The two constants below are WM_MOUSEACTIVATE and its MA_NOACTIVATE answer.
        /// </summary>
        private const int WsExTopmost = 0x00000008;
        private const int WsExToolWindow = 0x00000080;
        private const int WsExNoActivate = 0x08000000;
        private const int WmMouseActivate = 0x0021;
        private const int MaNoActivate = 3;

        private readonly CompletionSession session;
        private readonly IEditorHost host;
        private List<CompletionItem> shown;
        private string signature;
        private string detail;
        /// <summary>
        /// Pixel height of the signature band, 0 when there is none. Both the rows in OnPaint and
        /// the hit rows in RowAt start below it.
        /// </summary>
        private int signatureHeight;
        /// <summary>
        /// Index of the first visible item, which is the list's scroll position.
        /// </summary>
        private int first;

        internal CompletionPopup(CompletionSession session, IEditorHost host)
        {
            this.session = session;
            this.host = host;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            // Every session change re-runs Follow, which also hides the window once the session
            // closes.
            session.Changed += Follow;
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExNoActivate | WsExToolWindow | WsExTopmost;
                return parameters;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // A click must leave the editor active and focused.
            if (m.Msg == WmMouseActivate) { m.Result = (IntPtr)MaNoActivate; return; }
            base.WndProc(ref m);
        }

        private void Follow()
        {
            int x, y, lineHeight;
            if (!session.IsOpen)
            {
                Hide();
                return;
            }
            // A list that cannot be placed must not take keys unseen.
            if (!host.TryGetCaretScreenPoint(out x, out y, out lineHeight))
            {
                session.Close();
                return;
            }
            // A different list instance, compared by reference, scrolls back to the top.
            if (!ReferenceEquals(shown, session.Items)) { shown = session.Items; first = 0; }
            // Scrolls just enough to keep the selection on the page. For a 10-row page with first
            // 0 and Selected 14, first becomes max(min(0,14), 14-10+1) = 5, showing items 5 to 14.
            // Selecting 3 then gives max(min(5,3), -6) = 3.
            first = Math.Max(Math.Min(first, session.Selected), session.Selected - CompletionSession.PageRows + 1);
            CompletionContext context = session.Context;
            // A negative ArgumentIndex leaves no signature band. Otherwise the signature help
            // lines become one block.
            signature = context.ArgumentIndex < 0 ? null
                : string.Join(Environment.NewLine, SqlLanguageService.Instance.SignatureHelp(context.FunctionName, context.ArgumentIndex));
            // This indexes shown with Selected, so an open session must have at least one item.
            detail = SettingsManager.GetSqlCompletionSettings().showObjectDetails ? shown[session.Selected].DetailText : null;
            signatureHeight = Measure(signature);
            // The height is a 1-pixel border top and bottom, the signature band, up to one page of
            // rows, and the detail band. With no bands, 25 items and a 10-row page, it is 2 + 10 *
            // 18 = 182.
            int height = 2 + signatureHeight + Math.Min(shown.Count, CompletionSession.PageRows) * RowHeight + Measure(detail);
            Point caret = new Point(x, y);
            CompletionPopupLayout layout = CompletionPopupPlacement.Resolve(Screen.FromPoint(caret).WorkingArea,
                new Size(PopupWidth, height),
                new Size(CompletionPopupPlacement.MinimumUsableWidth, CompletionPopupPlacement.MinimumUsableHeight),
                caret, lineHeight);
            Bounds = new Rectangle(layout.Location, layout.Size);
            Invalidate();
            // The window is shown only once. Later changes just move and repaint it.
            if (!Visible) Show();
        }

        private int Measure(string text)
        {
            // Text is wrapped 10 pixels narrower than the popup, plus 4 pixels of padding. Empty
            // text measures 0, which is how a missing band takes no space.
            return string.IsNullOrEmpty(text) ? 0
                : TextRenderer.MeasureText(text, Font, new Size(PopupWidth - 10, 0), TextFormatFlags.WordBreak).Height + 4;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!session.IsOpen) return;
            Graphics graphics = e.Graphics;
            // The whole area is first filled with the border colour. Everything else is drawn
            // inside a 1-pixel inset, so that colour shows only as the frame.
            graphics.Clear(ColorOf(ColorSettingsCatalog.CompletionBorderId, SystemColors.ActiveBorder));
            Rectangle inner = Rectangle.Inflate(ClientRectangle, -1, -1);
            int top = Block(graphics, signature, new Rectangle(inner.Left, inner.Top, inner.Width, signatureHeight),
                ColorSettingsCatalog.CompletionParametersBackgroundId, ColorSettingsCatalog.CompletionParametersTextId);
            // At most one page is drawn, starting at first. After the loop, top marks where the
            // detail band begins.
            int last = Math.Min(shown.Count, first + CompletionSession.PageRows);
            for (int index = first; index < last; index++, top += RowHeight)
            {
                bool selected = index == session.Selected;
                Rectangle row = new Rectangle(inner.Left, top, inner.Width, RowHeight);
                using (Brush back = new SolidBrush(selected
                    ? ColorOf(ColorSettingsCatalog.CompletionSelectionBackgroundId, SystemColors.Highlight)
                    : ColorOf(ColorSettingsCatalog.CompletionBackgroundId, SystemColors.Window)))
                    graphics.FillRectangle(back, row);
                // A kind-coloured dot sits at the row's left. The text starts 16 pixels in to
                // clear it.
                using (Brush kind = new SolidBrush(ColorOf(KindColorId(shown[index].Kind), SystemColors.GrayText)))
                    graphics.FillEllipse(kind, row.Left + 4, row.Top + 5, 8, 8);
                TextRenderer.DrawText(graphics, shown[index].DisplayText, Font,
                    new Rectangle(row.Left + 16, row.Top, row.Width - 18, RowHeight),
                    selected ? ColorOf(ColorSettingsCatalog.CompletionSelectionTextId, SystemColors.HighlightText)
                        : ColorOf(ColorSettingsCatalog.CompletionForegroundId, SystemColors.WindowText),
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            // The detail band fills all the height left down to the inner bottom.
            Block(graphics, detail, new Rectangle(inner.Left, top, inner.Width, inner.Bottom - top),
                ColorSettingsCatalog.CompletionDetailsBackgroundId, ColorSettingsCatalog.CompletionDetailsTextId);
        }

        /// <summary>Paints text on its band and returns the band's bottom; nothing for no text.</summary>
        private int Block(Graphics graphics, string text, Rectangle band, string backgroundId, string textId)
        {
            if (string.IsNullOrEmpty(text)) return band.Top;
            using (Brush back = new SolidBrush(ColorOf(backgroundId, SystemColors.Info)))
                graphics.FillRectangle(back, band);
            TextRenderer.DrawText(graphics, text, Font, Rectangle.Inflate(band, -4, -2), ColorOf(textId, SystemColors.InfoText),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return band.Bottom;
        }

        private int RowAt(int y)
        {
            // Works back from the paint layout. A y on the top border or inside the signature band
            // gives -1. For example, with signatureHeight 40, first 5 and y 60: 5 + (60-1-40)/18 =
            // 6.
            int index = y < 1 + signatureHeight ? -1 : first + (y - 1 - signatureHeight) / RowHeight;
            // A point below the last visible row, such as in the detail band, gives -1, and so
            // does any point while the session is closed.
            return session.IsOpen && index < Math.Min(shown.Count, first + CompletionSession.PageRows) ? index : -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            int index = RowAt(e.Y);
            if (index >= 0) session.Select(index);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // The first click of the pair has already selected this row through OnMouseDown.
            if (RowAt(e.Y) >= 0) session.Commit();
        }

        /// <summary>The user's colour for id, the catalog default, or fallback where both are empty.</summary>
        private static Color ColorOf(string id, Color fallback)
        {
            string hex = ColorSettingsRuntime.EffectiveColorHex(id);
            return hex.Length == 0 ? fallback : ColorTranslator.FromHtml(hex);
        }

        private static string KindColorId(CompletionItemKind kind)
        {
            switch (kind)
            {
                case CompletionItemKind.Table: return ColorSettingsCatalog.CompletionTableId;
                case CompletionItemKind.View: return ColorSettingsCatalog.CompletionViewId;
                case CompletionItemKind.Procedure: return ColorSettingsCatalog.CompletionProcedureId;
                case CompletionItemKind.Function: return ColorSettingsCatalog.CompletionFunctionId;
                case CompletionItemKind.Column: return ColorSettingsCatalog.CompletionColumnId;
                case CompletionItemKind.Keyword: return ColorSettingsCatalog.CompletionKeywordId;
                case CompletionItemKind.Parameter: return ColorSettingsCatalog.CompletionParameterId;
                case CompletionItemKind.Snippet: return ColorSettingsCatalog.CompletionSnippetId;
                case CompletionItemKind.Join: return ColorSettingsCatalog.CompletionJoinId;
                default: return ColorSettingsCatalog.CompletionOtherId;
            }
        }
    }
}
