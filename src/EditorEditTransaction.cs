/*
 * Wraps a run of text-buffer edits in one compound action so they form a single undo step. Callers
 * use Begin, make their edits, then Complete. Dispose aborts the action if Complete was never
 * reached, so an exception before Complete ends in an abort instead of a close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;

namespace MSSQLTool
{
    internal sealed class EditorEditTransaction : IDisposable
    {
        /// <summary>
        /// Null when the buffer lacks compound-action support or the open failed; every later call
        /// is then a no-op.
        /// </summary>
        private readonly IVsCompoundAction action;
        private bool completed;

        private EditorEditTransaction(IVsCompoundAction action)
        {
            this.action = action;
        }

        public static EditorEditTransaction Begin(IVsTextLines lines, string description)
        {
            var compound = lines as IVsCompoundAction;
            return compound == null || compound.OpenCompoundAction(description ?? "MSSQL Tool edit") != VSConstants.S_OK
                ? new EditorEditTransaction(null)
                : new EditorEditTransaction(compound);
        }

        public void Complete()
        {
            if (completed)
            {
                return;
            }

            completed = true;
            action?.CloseCompoundAction();
        }

        public void Dispose()
        {
            if (!completed)
            {
                action?.AbortCompoundAction();
            }
        }
    }
}
