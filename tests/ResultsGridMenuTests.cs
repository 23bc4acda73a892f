/*
 * Checks that ResultsGridMenu fills a strip shared by several grids with the columns of the grid
 * that was right-clicked, and that a disposed grid can be collected. The nested ResultGrid is a
 * bare Control whose storage field points at itself and whose schema table has one row naming one
 * column. RightClick passes a context-menu message through WndProc, so the menu code runs as it
 * would for a real right click.
 */
using System;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using MSSQLTool.Results;
using Xunit;

namespace MSSQLTool.Tests
{
    public class ResultsGridMenuTests
    {
        /// <summary>A results grid as ResultsGridMenu reads it: the schema table of its storage (itself here) names the columns.</summary>
        private sealed class ResultGrid : Control
        {
            private readonly ResultGrid m_gridStorage;
            private readonly DataTable m_schemaTable = new DataTable();

            public ResultGrid(string column)
            {
                m_gridStorage = this;
                m_schemaTable.Columns.Add("ColumnName");
                m_schemaTable.Rows.Add(column);
            }

            /// <summary>A right click as Windows reports it: WM_CONTEXTMENU opens the grid's strip.</summary>
            public void RightClick()
            {
                // Reading Handle creates the window if it does not exist yet. An lParam of zero
                // packs the screen point 0,0.
                Message message = Message.Create(Handle, 0x007B, Handle, IntPtr.Zero);
                WndProc(ref message);
            }
        }

        [Fact]
        public void SharedStripListsTheColumnsOfTheGridItOpensOn()
        {
            using (var strip = new ContextMenuStrip())
            using (var first = new ResultGrid("id") { ContextMenuStrip = strip })
            using (var second = new ResultGrid("name") { ContextMenuStrip = strip })
            {
                // Both grids are attached before the click, so the check fails if the strip shows
                // the last attached grid's columns instead of the clicked grid's.
                ResultsGridMenu.Attach(first);
                ResultsGridMenu.Attach(second);

                first.RightClick();

                var jump = (ToolStripMenuItem)strip.Items["MSSQLToolJumpToColumn"];
                Assert.Equal("id", jump.DropDownItems[0].Text);
                strip.Close();
            }
        }

        [Fact]
        public void ClosedGridIsReleased()
        {
            // NoInlining keeps the grid a local of its own frame, so nothing in this method holds
            // it alive during collection.
            WeakReference closed = AttachAndClose();
            using (var open = new ResultGrid("name"))
            {
                ResultsGridMenu.Attach(open);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The second collection reclaims objects that the finalizers run after the first
                // one let go.
                GC.Collect();

                Assert.False(closed.IsAlive);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference AttachAndClose()
        {
            var grid = new ResultGrid("id");
            ResultsGridMenu.Attach(grid);
            grid.Dispose();
            return new WeakReference(grid);
        }
    }
}
