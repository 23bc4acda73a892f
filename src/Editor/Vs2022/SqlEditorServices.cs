/*
 * Tracks the editable WPF text view for each SQL buffer, so other code such as the brace-match
 * classifier can find a view from its buffer. MEF creates the listener for the SQL content types
 * and calls TextViewCreated for each new editable view. Views are held weakly in a static map
 * keyed by buffer, and a later view replaces an earlier one. A static instance exposes the
 * imported adapter service, which turns IVsTextView handles into WPF views and snapshots.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace MSSQLTool.Editor.Vs2022
{
    [Export(typeof(SqlEditorServices))]
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("SQL Server Tools")]
    [ContentType("SQL")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public sealed class SqlEditorServices : IWpfTextViewCreationListener
    {
        /// <summary>
        /// Set by the constructor and on each view creation; the static adapter lookups use
        /// whichever instance was set last and return false before any exists.
        /// </summary>
        private static SqlEditorServices instance;
        /// <summary>
        /// Shared by all instances and guarded by locking on itself; weak references keep the map
        /// from holding a view alive.
        /// </summary>
        private static readonly Dictionary<ITextBuffer, WeakReference<IWpfTextView>> views = new Dictionary<ITextBuffer, WeakReference<IWpfTextView>>();

        [Import]
        public IVsEditorAdaptersFactoryService Adapters { get; set; }

        public SqlEditorServices()
        {
            instance = this;
        }

        public void TextViewCreated(IWpfTextView textView)
        {
            instance = this;
            RegisterView(textView);
        }

        internal static void RegisterView(IWpfTextView textView)
        {
            if (textView == null) return;
            try
            {
                ITextBuffer buffer = textView.TextBuffer;
                if (buffer == null) return;
                // Each buffer maps to its latest registered view, replacing any earlier entry.
                lock (views) views[buffer] = new WeakReference<IWpfTextView>(textView);
                // The entry goes when its view closes, so a closed document's buffer is not held.
                textView.Closed += (sender, e) => { lock (views) { if (views.TryGetValue(buffer, out WeakReference<IWpfTextView> reference) && reference.TryGetTarget(out IWpfTextView current) && current == textView) views.Remove(buffer); } };
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fails when the buffer is unknown, its view has been collected or the view is closed;
        /// callers such as the classifier poll again later.
        /// </summary>
        internal static bool TryGetView(ITextBuffer buffer, out ITextView textView)
        {
            textView = null;
            if (buffer == null) return false;
            try
            {
                WeakReference<IWpfTextView> reference;
                lock (views)
                {
                    if (!views.TryGetValue(buffer, out reference)) return false;
                }
                IWpfTextView candidate;
                if (reference == null || !reference.TryGetTarget(out candidate) || candidate == null) return false;
                if (candidate.IsClosed) return false;
                textView = candidate;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns live, open views, each only once even when it is registered under several
        /// buffers.
        /// </summary>
        internal static List<IWpfTextView> OpenViews()
        {
            List<IWpfTextView> result = new List<IWpfTextView>();
            lock (views)
            {
                foreach (KeyValuePair<ITextBuffer, WeakReference<IWpfTextView>> item in views)
                {
                    IWpfTextView candidate;
                    if (item.Value == null || !item.Value.TryGetTarget(out candidate) || candidate == null) continue;
                    if (candidate.IsClosed) continue;
                    if (!result.Contains(candidate)) result.Add(candidate);
                }
            }
            return result;
        }

        public static bool TryGetSnapshot(IVsTextView view, out ITextSnapshot snapshot)
        {
            snapshot = null;
            if (view == null) return false;
            try
            {
                // A missing instance or missing adapter service yields false rather than an
                // exception.
                IWpfTextView textView = instance?.Adapters?.GetWpfTextView(view);
                if (textView == null) return false;
                snapshot = textView.TextSnapshot;
                return snapshot != null;
            }
            catch (Exception) { return false; }
        }

        public static bool TryGetTextView(IVsTextView view, out IWpfTextView textView)
        {
            textView = null;
            if (view == null) return false;
            try
            {
                textView = instance?.Adapters?.GetWpfTextView(view);
                return textView != null;
            }
            catch (Exception) { return false; }
        }
    }
}
