/*
 * Adds the completion key handling to each editable SQL text view and removes it when the view
 * closes. The listener builds one SqlCompletionCommandFilter per view and chains it in front of
 * the view's existing command target. The filter runs before the editor sees each command, and
 * then again after the editor has run it. Opening the list is deferred twice: first by a WinForms
 * timer after a trigger character, then by an async wait for the metadata snapshot. Every later
 * command cancels both.
 */
using System;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using MSSQLTool.Completion;

namespace MSSQLTool.Editor.Vs2022
{
    /// <summary>
    /// Puts a SqlCompletionCommandFilter on each editable SQL view and takes it off when the view
    /// closes.
    /// </summary>
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("SQL Server Tools")]
    [ContentType("SQL")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal sealed class SqlCompletionViewListener : IWpfTextViewCreationListener
    {
        [Import]
        public IVsEditorAdaptersFactoryService Adapters { get; set; }

        public void TextViewCreated(IWpfTextView textView)
        {
            try
            {
                IVsTextView view = Adapters?.GetViewAdapter(textView);
                if (view == null) return;
                var filter = new SqlCompletionCommandFilter(textView, view);
                IOleCommandTarget next;
                // If the filter cannot be chained, Close still disposes the timer, popup and host
                // that its constructor built.
                if (view.AddCommandFilter(filter, out next) != VSConstants.S_OK) { filter.Close(); return; }
                // QueryStatus and Exec forward every command they do not take to Next.
                filter.Next = next;
                textView.Closed += (_, __) => { filter.Close(); view.RemoveCommandFilter(filter); };
            }
            catch (Exception ex)
            {
                CompletionTrace.Failure("The completion command filter could not be added", ex);
            }
        }
    }

    /// <summary>
    /// Hands one view's keys to its CompletionSession: the list keys while it is open, typed
    /// characters and Backspace after the editor took them, Edit.CompleteWord and Edit.ListMembers
    /// as an explicit request. A trigger character opens the list once the delay passes without
    /// another key; any other command, a caret moved by other means or a lost focus closes it.
    /// </summary>
    internal sealed class SqlCompletionCommandFilter : IOleCommandTarget
    {
        private readonly IWpfTextView textView;
        private readonly IEditorHost host;
        private readonly CompletionSession session;
        private readonly CompletionPopup popup;
        private readonly System.Windows.Forms.Timer delay = new System.Windows.Forms.Timer();
        /// <summary>
        /// The source of the latest deferred open; Cancel trips it so that a snapshot arriving
        /// after another key opens nothing.
        /// </summary>
        private CancellationTokenSource pending;
        /// <summary>
        /// True while the editor runs a forwarded command, so caret moves caused by typing or
        /// Backspace do not close the list; Exec decides what happens after those commands.
        /// </summary>
        private bool inCommand;

        internal IOleCommandTarget Next;

        internal SqlCompletionCommandFilter(IWpfTextView textView, IVsTextView view)
        {
            this.textView = textView;
            host = EditorHostFactory.Create(view);
            session = new CompletionSession(host);
            popup = new CompletionPopup(session, host);
            // The tick stops the timer so that one trigger character gives at most one open.
            delay.Tick += (_, __) => { delay.Stop(); Open(false); };
            textView.Caret.PositionChanged += (_, __) => { if (!inCommand) session.Close(); };
            textView.LostAggregateFocus += (_, __) => session.Close();
        }

        public int QueryStatus(ref Guid group, uint count, OLECMD[] commands, IntPtr text)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Only a single-command query for one of the two request ids is answered here.
            if (group == VSConstants.VSStd2K && count == 1 && IsRequest(commands[0].cmdID))
            {
                commands[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                return VSConstants.S_OK;
            }
            return Next.QueryStatus(ref group, count, commands, text);
        }

        public int Exec(ref Guid group, uint id, uint option, IntPtr input, IntPtr output)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Every command, list keys included, drops a pending timer or snapshot wait.
            Cancel();
            bool editor = group == VSConstants.VSStd2K;
            if (editor && IsRequest(id))
            {
                Open(true);
                return VSConstants.S_OK;
            }
            // When the list takes a key, the key never reaches the editor.
            if (editor && session.HandleKey(KeyOf((VSConstants.VSStd2KCmdID)id))) return VSConstants.S_OK;
            int result;
            inCommand = true;
            try { result = Next.Exec(ref group, id, option, input, output); }
            finally { inCommand = false; }
            // The check comes after the forwarded Exec, so the typed character is already in the
            // buffer when the session refilters or closes.
            if (editor && id == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
            {
                if (session.AfterTyped((char)(ushort)Marshal.GetObjectForNativeVariant(input)))
                {
                    // A WinForms timer rejects an interval below 1, so a zero or negative delay
                    // setting becomes 1 millisecond.
                    delay.Interval = Math.Max(1, SettingsManager.GetSqlCompletionSettings().delayMilliseconds);
                    delay.Start();
                }
            }
            else if (editor && id == (uint)VSConstants.VSStd2KCmdID.BACKSPACE) session.Refilter();
            else session.Close();
            return result;
        }

        /// <summary>Edit.CompleteWord (Ctrl+Space) and Edit.ListMembers (Ctrl+J).</summary>
        private static bool IsRequest(uint id)
        {
            return id == (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD || id == (uint)VSConstants.VSStd2KCmdID.SHOWMEMBERLIST;
        }

        /// <summary>
        /// These names are the strings that HandleKey matches, and that the commit key setting
        /// holds.
        /// </summary>
        private static string KeyOf(VSConstants.VSStd2KCmdID command)
        {
            switch (command)
            {
                case VSConstants.VSStd2KCmdID.TAB: return "Tab";
                case VSConstants.VSStd2KCmdID.RETURN: return "Enter";
                case VSConstants.VSStd2KCmdID.CANCEL: return "Escape";
                case VSConstants.VSStd2KCmdID.UP: return "Up";
                case VSConstants.VSStd2KCmdID.DOWN: return "Down";
                case VSConstants.VSStd2KCmdID.PAGEUP: return "PageUp";
                case VSConstants.VSStd2KCmdID.PAGEDN: return "PageDown";
                default: return null;
            }
        }

        /// <summary>
        /// Waits for the connection's snapshot off the UI thread, then opens the list at the caret
        /// as it is by then, unless another key came first.
        /// </summary>
        private void Open(bool explicitRequest)
        {
            // The source is captured locally, so the async body checks its own request even after
            // pending has been replaced.
            var cancel = pending = new CancellationTokenSource();
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    ScriptFactoryAccess.ConnectionInfo connection = ScriptFactoryAccess.GetCurrentConnectionInfo(false, false);
                    // Resuming on the UI thread lets session.Open read the caret and text of the
                    // view.
                    MetadataSnapshot metadata = await CompletionDebugCapture.GetMetadataAsync(connection, cancel.Token).ConfigureAwait(true);
                    if (cancel.IsCancellationRequested || textView.IsClosed) return;
                    if (session.Open(explicitRequest, connection, metadata)) CompletionTrace.Focus("popup.open", textView, popup.Handle);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    CompletionTrace.Failure("The completion list could not open", ex);
                }
            });
        }

        private void Cancel()
        {
            delay.Stop();
            pending?.Cancel();
            pending = null;
        }

        internal void Close()
        {
            // Cancelling first means that no tick or finished wait reaches the session after
            // disposal; the host is disposed last, after the popup that was built over it.
            Cancel();
            session.Close();
            delay.Dispose();
            popup.Dispose();
            host.Dispose();
        }
    }
}
