/*
 * Builds one-line completion diagnostics and writes them to RuntimeLog, timestamped with
 * milliseconds from a shared stopwatch and gated by the log's enabled, detail and focus flags.
 * Focus snapshots query Win32 for the focused and foreground windows and combine them with the WPF
 * editor's own focus state. PopupFocusCapture hooks focus changes on the current thread, buffers
 * up to four focus requests aimed at a popup, and logs them only when disposed. The Describe
 * overloads, DescribeItems, Snippet and Quote turn contexts, item lists and window handles into
 * compact text that other trace calls embed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace MSSQLTool.Completion
{
    internal static class CompletionTrace
    {
        /// <summary>
        /// Every timestamp written by this class comes from this one stopwatch, so entries from
        /// different methods can be ordered and spaced against each other.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        public static void Write(string message)
        {
            // Returning before the string concatenation means a disabled log costs no formatting.
            if (!RuntimeLog.Enabled) return;
            RuntimeLog.Write("COMPLETE",
                Clock.ElapsedMilliseconds.ToString() + "ms " + message);
        }

        public static bool DetailEnabled { get { return RuntimeLog.DetailedEnabled; } }
        /// <summary>
        /// Focus tracing needs both the general log switch and the completion-focus switch; either
        /// one off disables Focus.
        /// </summary>
        public static bool FocusEnabled { get { return RuntimeLog.Enabled && RuntimeLog.CompletionFocus; } }

        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr window, StringBuilder text, int count);
        [DllImport("user32.dll")]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int count);
        [DllImport("user32.dll")]
        private static extern bool IsChild(IntPtr parent, IntPtr child);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        /// <summary>
        /// The native side keeps only a function pointer to the delegate, so the managed delegate
        /// must stay reachable for as long as the hook is installed.
        /// </summary>
        [DllImport("user32.dll", SetLastError=true)]
        private static extern IntPtr SetWindowsHookEx(int id, FocusHookCallback callback,
            IntPtr module, uint thread);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr target, IntPtr previous);

        public static void Focus(string stage,
            Microsoft.VisualStudio.Text.Editor.IWpfTextView editor = null,
            IntPtr popup = default(IntPtr), IntPtr previous = default(IntPtr))
        {
            // All Win32 and WPF queries below are skipped unless focus tracing is on, because they
            // run on hot completion paths.
            if (!FocusEnabled) return;
            try
            {
                var focus = GetFocus();
                var foreground = GetForegroundWindow();
                uint foregroundPid;
                // The thread id comes back as the return value and the process id through the out
                // parameter.
                var foregroundTid = GetWindowThreadProcessId(foreground, out foregroundPid);
                // A closed view's focus properties are not read; its fields print "-" instead.
                var live = editor != null && !editor.IsClosed;
                RuntimeLog.Write("COMPLETE_FOCUS", stage +
                    " view=" + (editor == null ? "-" : RuntimeHelpers.GetHashCode(editor).ToString("X")) +
                    " aggregate=" + (live ? editor.HasAggregateFocus.ToString() : "-") +
                    " keyboardWithin=" + (live ? editor.VisualElement.IsKeyboardFocusWithin.ToString() : "-") +
                    " keyboardElement=" + (System.Windows.Input.Keyboard.FocusedElement?.GetType().Name ?? "-") +
                    " focus=" + Describe(focus, false) +
                    " previous=" + Describe(previous, false) +
                    " foreground=" + Describe(foreground, false) +
                    " foregroundPid=" + foregroundPid +
                    " foregroundTid=" + foregroundTid +
                    " popup=" + Describe(popup, false) +
                    " popupOwnsFocus=" + (popup != IntPtr.Zero && focus != IntPtr.Zero && (focus == popup || IsChild(popup, focus))));
            }
            catch (Exception exception)
            {
                // If any query throws, the stage is still logged, together with the exception
                // type, so the sequence of stages stays complete.
                RuntimeLog.Write("COMPLETE_FOCUS", stage +
                    " snapshotUnavailable=" + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Meant to wrap a popup's lifetime: construction installs the hook, Capture records focus
        /// requests into the popup, and Dispose removes the hook and then writes what was
        /// collected.
        /// </summary>
        internal sealed class PopupFocusCapture : IDisposable
        {
            /// <summary>
            /// These are the Win32 values for a CBT hook and for its set-focus notification code.
            /// </summary>
            private const int WhCbt = 5;
            private const int HcbtSetFocus = 9;
            /// <summary>
            /// A delegate rather than a handle, so the popup window can be created after the
            /// capture starts and is looked up on each event.
            /// </summary>
            private readonly Func<IntPtr> popupHandle;
            /// <summary>
            /// Holding the delegate in a field keeps it from being collected while the native hook
            /// still points at it.
            /// </summary>
            private readonly FocusHookCallback callback;
            private IntPtr hook;
            private readonly List<string> transfers = new List<string>(4);

            public PopupFocusCapture(Func<IntPtr> popupHandle)
            {
                this.popupHandle = popupHandle;
                callback = Capture;
                // Module zero with the current thread id scopes the hook to this UI thread only.
                hook = SetWindowsHookEx(WhCbt, callback, IntPtr.Zero, GetCurrentThreadId());
                // On failure hook stays zero, Capture is never called, and Dispose skips the
                // unhook; only this line records the problem.
                if (hook == IntPtr.Zero)
                    RuntimeLog.Write("COMPLETE_FOCUS", "native.capture.unavailable win32=" +
                        Marshal.GetLastWin32Error());
            }

            private IntPtr Capture(int code, IntPtr target, IntPtr previous)
            {
                // The cap of four keeps repeated focus bouncing from growing the list or capturing
                // many stack traces.
                if (code == HcbtSetFocus && transfers.Count < 4)
                {
                    try
                    {
                        var popup = popupHandle();
                        if (popup != IntPtr.Zero && target != IntPtr.Zero &&
                            (target == popup || IsChild(popup, target)))
                        {
                            // Skipping one frame drops Capture itself, and false avoids file and
                            // line lookup; the text is later cut to 6000 characters.
                            var stack = new System.Diagnostics.StackTrace(1, false).ToString();
                            transfers.Add("native.focus-request at=" + Clock.ElapsedMilliseconds +
                                "ms target=" + Describe(target, false) +
                                " previous=" + Describe(previous, false) +
                                " stack=" + Snippet(stack, 6000));
                        }
                    }
                    catch (Exception) { }
                }
                // Passing every notification on, recorded or not, lets other hooks and the actual
                // focus change proceed.
                return CallNextHookEx(hook, code, target, previous);
            }

            public void Dispose()
            {
                // Clearing the handle makes a second Dispose a no-op for the unhook.
                if (hook != IntPtr.Zero)
                {
                    UnhookWindowsHookEx(hook);
                    hook = IntPtr.Zero;
                }
                // Keeps the delegate alive until after the unhook, closing the window where the
                // collector could reclaim it while native code may still call it.
                GC.KeepAlive(callback);
                // Entries are written only after unhooking, so no logging runs inside the hook
                // callback.
                foreach (var transfer in transfers)
                    RuntimeLog.Write("COMPLETE_FOCUS", transfer);
            }
        }

        private delegate IntPtr FocusHookCallback(int code, IntPtr target, IntPtr previous);

        public static void Detail(string message)
        {
            RuntimeLog.Detail("COMPLETE", message);
        }

        /// <summary>
        /// Null collections are treated as empty, and SQL text from diagnostics and the current
        /// statement passes through redaction before truncation.
        /// </summary>
        public static string Describe(CompletionContext context)
        {
            if (context == null) return "context=null";
            var builder = new StringBuilder(640);
            builder.Append("kind=").Append(context.Kind)
                .Append(" resolved=").Append(context.ResolvedKind)
                .Append(" byTree=").Append(context.PositionDecidedByTree)
                .Append(" positionResolved=").Append(context.PositionResolved)
                .Append(" clause=").Append(Quote(context.EnclosingClause))
                .Append(" statementKind=").Append(Quote(context.StatementKind))
                .Append(" prefix=").Append(Quote(context.Prefix))
                .Append(" qualifier=").Append(Quote(context.Qualifier))
                .Append(" target=").Append(Quote(context.TargetObject))
                .Append(" source=").Append(Quote(context.TableSourceName))
                .Append(" aliasWritten=").Append(context.TableAliasWritten)
                .Append(" awaitingJoin=").Append(context.AwaitingJoinPredicate)
                .Append(" omittedSchema=").Append(context.HasOmittedSchemaQualifier)
                .Append(" predicate=").Append(context.PredicateState).Append('/')
                    .Append(context.PredicateDepth)
                .Append(" argumentIndex=").Append(context.ArgumentIndex)
                .Append(" explicit=").Append(context.IsExplicitRequest)
                .Append(" suppress=").Append(context.Suppress)
                .Append(" parseErrors=").Append(context.HasParseErrors)
                .Append(" scope=").Append(Quote(ScopeText(context.MetadataScope)));
            builder.Append(" aliases=[");
            var count = 0;
            foreach (var pair in context.Aliases ?? new Dictionary<string,string>())
            {
                // The post-increment test puts a separator before every entry except the first.
                if (count++ > 0) builder.Append(", ");
                builder.Append(pair.Key).Append('=').Append(pair.Value);
            }
            builder.Append(']');
            builder.Append(" locals=[");
            count = 0;
            foreach (var entry in context.LocalObjects ?? new List<DatabaseObjectMetadata>())
            {
                if (count++ > 0) builder.Append(", ");
                builder.Append(entry.Kind).Append(':').Append(entry.Name)
                    .Append('(').Append(entry.Columns.Count).Append(" cols)");
            }
            builder.Append(']');
            builder.Append(" variables=[");
            count = 0;
            foreach (var entry in context.DeclaredVariables ?? new List<DeclaredVariableInfo>())
            {
                if (count++ > 0) builder.Append(", ");
                builder.Append(entry.Name).Append(':').Append(entry.Type);
            }
            builder.Append(']');
            builder.Append(" diagnostics=[");
            count = 0;
            foreach (var entry in context.Diagnostics ?? new List<SqlEditorDiagnostic>())
            {
                if (count++ > 0) builder.Append(", ");
                // Each diagnostic message is redacted first and then cut to 120 characters with
                // newlines escaped.
                builder.Append(entry.Code).Append(':')
                    .Append(Snippet(LogRedaction.RedactSql(entry.Message), 120));
            }
            builder.Append(']');
            builder.Append(" statementText=").Append(Quote(Snippet(
                LogRedaction.RedactSql(context.CurrentStatement), 400)));
            return builder.ToString();
        }
        /// <summary>
        /// With 50 items and maximum 40, forty entries are listed, then ", +10 more"; the header
        /// always shows the full count. A negative maximum lists none, giving for five items
        /// "items=5[, +5 more]".
        /// </summary>
        public static string DescribeItems(IReadOnlyList<CompletionItem> items, int maximum = 40)
        {
            if (items == null || items.Count == 0) return "items=0[]";
            var count = Math.Max(0, Math.Min(items.Count, maximum));
            var builder = new StringBuilder(64 + count * 32);
            builder.Append("items=").Append(items.Count).Append('[');
            for (var index = 0; index < count; index++)
            {
                if (index > 0) builder.Append(", ");
                var item = items[index];
                if (item == null) { builder.Append("null"); continue; }
                builder.Append(item.Kind).Append(':').Append(item.DisplayText);
                // A zero score is omitted; others use invariant culture so decimal separators do
                // not vary with locale, and '*' marks system items.
                if (item.Score != 0) builder.Append('#').Append(item.Score.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (item.IsSystem) builder.Append('*');
            }
            if (items.Count > count) builder.Append(", +").Append(items.Count - count).Append(" more");
            return builder.Append(']').ToString();
        }
        /// <summary>
        /// Escaping happens before measuring, so "a\nb" (3 characters) becomes 4 characters; a
        /// maximum of zero or less disables truncation.
        /// </summary>
        public static string Snippet(string text, int maximum)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var normalized = text.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
            if (maximum <= 0 || normalized.Length <= maximum) return normalized;
            return normalized.Substring(0, maximum) + "…";
        }
        public static string Quote(string value)
        {
            return "'" + (value ?? string.Empty) + "'";
        }
        private static string ScopeText(string scope)
        {
            // Pipe separators in the scope are shown as slashes.
            return string.IsNullOrEmpty(scope) ? string.Empty : scope.Replace('|', '/');
        }

        /// <summary>
        /// When RuntimeLog is off, failures still reach the package logger; that fallback swallows
        /// its own errors so reporting a failure cannot throw.
        /// </summary>
        public static void Failure(string message, Exception exception)
        {
            if (RuntimeLog.Enabled)
                RuntimeLog.Warn("COMPLETE", Clock.ElapsedMilliseconds.ToString() + "ms " +
                    message + (exception == null ? string.Empty : ": " + exception.Message));
            else
                try { MSSQLToolPackage._logger?.Warn("COMPLETE " + Clock.ElapsedMilliseconds + "ms " +
                    message + ": " + exception?.Message); } catch (Exception) { }
        }

        /// <summary>
        /// Unlike Focus, this includes window titles and counts focus only when it is exactly the
        /// popup handle, not one of its children.
        /// </summary>
        public static string State(IntPtr popup)
        {
            try
            {
                var focus = GetFocus();
                var foreground = GetForegroundWindow();
                return "focus=" + Describe(focus) +
                    " foreground=" + Describe(foreground) +
                    " popup=" + Describe(popup) +
                    " popupHasFocus=" + (focus != IntPtr.Zero && focus == popup);
            }
            catch (Exception) { return "focus=unavailable"; }
        }

        /// <summary>
        /// Class names are read into a 120-character buffer and titles are cut to 40 characters; if
        /// a call throws, only the hex handle is returned.
        /// </summary>
        public static string Describe(IntPtr window, bool includeTitle = true)
        {
            if (window == IntPtr.Zero) return "0";
            try
            {
                var className = new StringBuilder(120);
                GetClassName(window, className, className.Capacity);
                if (!includeTitle) return "0x" + window.ToInt64().ToString("X") + "(" + className + ")";
                var title = new StringBuilder(120);
                GetWindowText(window, title, title.Capacity);
                return "0x" + window.ToInt64().ToString("X") + "(" + className + ":'" +
                    Shorten(title.ToString()) + "')";
            }
            catch (Exception) { return "0x" + window.ToInt64().ToString("X"); }
        }
        private static string Shorten(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : text.Length <= 40 ? text : text.Substring(0, 40) + "…";
        }
    }
}
