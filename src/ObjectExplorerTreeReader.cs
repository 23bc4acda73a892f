/*
 * Reads and selects the top-level nodes of native tree-view controls found under Visual Studio DTE
 * windows whose caption matches an Object Explorer title in one of several languages. The three
 * public entry points share one search order: each matching DTE window first, then the process
 * main window as a fallback. ResolveServers and SelectServerByConnection select root nodes one by
 * one and ask a caller-supplied callback which server is now selected, while ReadServerNames only
 * returns the root node texts. FindTreeViews collects the tree controls, ReadRootItems walks their
 * root siblings and ReadItemText pulls each node's text through TVM_GETITEMW using unmanaged
 * buffers. Every public path must run on the UI thread, and exceptions end in an empty list or
 * false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualStudio.Shell;

namespace MSSQLTool
{
    internal static class ObjectExplorerTreeReader
    {
        /// <summary>
        /// Callback for EnumChildWindows; returning true keeps the enumeration going.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWnd, EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Standard Win32 tree-view message ids: TVM_GETNEXTITEM, TVM_SELECTITEM and TVM_GETITEMW.
        /// </summary>
        private const uint TvmGetNextItem = 0x110A;
        private const uint TvmSelectItem = 0x110B;
        private const uint TvmGetItemW = 0x113E;
        /// <summary>
        /// TVGN_ROOT, TVGN_NEXT and TVGN_CARET flags for TVM_GETNEXTITEM and TVM_SELECTITEM;
        /// TvifText is TVIF_TEXT.
        /// </summary>
        private const int TvgnRoot = 0;
        private const int TvgnNext = 1;
        private const int TvgnCaret = 9;
        private const uint TvifText = 0x0001;
        /// <summary>
        /// Measured in UTF-16 characters, so the text buffer takes twice as many bytes.
        /// </summary>
        private const int TextBufferLength = 1024;

        /// <summary>
        /// Returns the distinct names the callback reports after each root node is selected in
        /// turn; a null callback gives an empty list.
        /// </summary>
        public static List<string> ResolveServers(Func<string> selectedServerName)
        {
            var result = new List<string>();
            if (selectedServerName == null)
            {
                return result;
            }

            try
            {
                // Off the UI thread this throws, the catch below swallows it, and the caller gets
                // an empty list.
                ThreadHelper.ThrowIfNotOnUIThread(nameof(ResolveServers));
                if (Package.GetGlobalService(typeof(EnvDTE.DTE)) is EnvDTE.DTE dte)
                {
                    foreach (EnvDTE.Window window in dte.Windows)
                    {
                        if (window == null || window.HWnd == IntPtr.Zero)
                        {
                            continue;
                        }

                        if (!LooksLikeObjectExplorer(window.Caption ?? string.Empty))
                        {
                            continue;
                        }

                        // The shared result list is filled in place, and the search stops at the
                        // first window that yields any name.
                        ResolveFromWindow(window.HWnd, selectedServerName, result);
                        if (result.Count > 0)
                        {
                            return result;
                        }
                    }
                }

                // Reached only when no captioned window produced a name, so result is still empty
                // here.
                var main = Process.GetCurrentProcess().MainWindowHandle;
                if (main != IntPtr.Zero)
                {
                    ResolveFromWindow(main, selectedServerName, result);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Selects every root node of every tree in the window and leaves the last one selected
        /// afterwards.
        /// </summary>
        private static void ResolveFromWindow(IntPtr window, Func<string> selectedServerName, List<string> result)
        {
            foreach (var tree in FindTreeViews(window))
            {
                foreach (var root in ReadRootItems(tree))
                {
                    // TVGN_CARET makes the node the selected item, which is the state the callback
                    // observes.
                    SendMessage(tree, TvmSelectItem, (IntPtr)TvgnCaret, root.Handle);
                    try
                    {
                        // Pumps pending messages so the selection change reaches its listeners
                        // before the callback is read.
                        System.Windows.Forms.Application.DoEvents();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        var actual = selectedServerName();
                        // A blank answer is skipped but the remaining roots are still tried.
                        if (string.IsNullOrWhiteSpace(actual))
                        {
                            continue;
                        }
                        // Case-insensitive de-duplication keeps the first spelling, so "SRV1"
                        // followed by "srv1" stores only "SRV1".
                        if (!result.Exists(x => string.Equals(x, actual, StringComparison.OrdinalIgnoreCase)))
                        {
                            result.Add(actual);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Without a callback only a root whose text equals serverName, ignoring case, can match.
        /// </summary>
        public static bool SelectServer(string serverName)
        {
            return SelectServer(serverName, null);
        }

        /// <summary>
        /// Also tries each root whose text differs, accepting it when the callback then reports
        /// serverName.
        /// </summary>
        public static bool SelectServerByConnection(string serverName, Func<string> selectedServerName)
        {
            return SelectServer(serverName, selectedServerName);
        }

        /// <summary>
        /// A blank name returns false before any window is touched; the first window that selects a
        /// match returns true.
        /// </summary>
        private static bool SelectServer(string serverName, Func<string> selectedServerName)
        {
            if (string.IsNullOrWhiteSpace(serverName))
            {
                return false;
            }

            try
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(SelectServer));
                if (!(Package.GetGlobalService(typeof(EnvDTE.DTE)) is EnvDTE.DTE dte))
                {
                    return false;
                }

                foreach (EnvDTE.Window window in dte.Windows)
                {
                    if (window == null || window.HWnd == IntPtr.Zero)
                    {
                        continue;
                    }

                    if (!LooksLikeObjectExplorer(window.Caption ?? string.Empty))
                    {
                        continue;
                    }

                    if (TrySelectInWindow(window.HWnd, serverName, selectedServerName))
                    {
                        return true;
                    }
                }

                var main = Process.GetCurrentProcess().MainWindowHandle;
                if (main != IntPtr.Zero && TrySelectInWindow(main, serverName, selectedServerName))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// A direct text match is selected and accepted without calling the callback. With a
        /// callback, each other root is selected and checked, so when nothing matches, the last
        /// root tried stays selected.
        /// </summary>
        private static bool TrySelectInWindow(IntPtr window, string serverName, Func<string> selectedServerName)
        {
            foreach (var tree in FindTreeViews(window))
            {
                foreach (var root in ReadRootItems(tree))
                {
                    var directMatch = string.Equals(root.Text, serverName, StringComparison.OrdinalIgnoreCase);
                    // Example: serverName "db01" and root text "DB01" give a direct match; root
                    // text "Other" becomes a candidate only when a callback is given.
                    var connectionCandidate = !directMatch && selectedServerName != null;
                    if (!directMatch && !connectionCandidate)
                    {
                        continue;
                    }

                    SendMessage(tree, TvmSelectItem, (IntPtr)TvgnCaret, root.Handle);
                    var matched = directMatch;
                    if (!matched && connectionCandidate)
                    {
                        try
                        {
                            // As in ResolveFromWindow, the selection change must propagate before
                            // the callback is read, or it reports the previously selected server.
                            System.Windows.Forms.Application.DoEvents();
                            matched = string.Equals(
                                selectedServerName(),
                                serverName,
                                StringComparison.OrdinalIgnoreCase);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (matched)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the root node texts of one tree; preferredServer only decides which tree wins
        /// inside a window.
        /// </summary>
        public static List<string> ReadServerNames(string preferredServer)
        {
            var result = new List<string>();
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadServerNames));
                if (!(Package.GetGlobalService(typeof(EnvDTE.DTE)) is EnvDTE.DTE dte))
                {
                    return result;
                }

                foreach (EnvDTE.Window window in dte.Windows)
                {
                    // The per-window catch lets a failing window be skipped without ending the
                    // search.
                    try
                    {
                        if (window == null || window.HWnd == IntPtr.Zero)
                        {
                            continue;
                        }
                        if (!LooksLikeObjectExplorer(window.Caption ?? string.Empty))
                        {
                            continue;
                        }

                        // Each window replaces the list, and the loop stops at the first non-empty
                        // one.
                        result = ReadWindowServers(window.HWnd, preferredServer);
                        if (result.Count > 0)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // The main window is searched only when no captioned window produced names.
                if (result.Count == 0)
                {
                    var main = Process.GetCurrentProcess().MainWindowHandle;
                    if (main != IntPtr.Zero)
                    {
                        result = ReadWindowServers(main, preferredServer);
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Picks the first tree containing preferredServer, else the first non-empty tree. Example:
        /// trees A [x, y] and B [srv]; preferred "SRV" returns B, preferred "z" returns A, and a
        /// blank preference returns A at once.
        /// </summary>
        private static List<string> ReadWindowServers(IntPtr window, string preferredServer)
        {
            List<string> best = null;
            foreach (var tree in FindTreeViews(window))
            {
                var items = ReadRootItems(tree);
                if (items.Count == 0)
                {
                    continue;
                }

                var result = new List<string>();
                foreach (var item in items)
                {
                    result.Add(item.Text);
                }

                if (string.IsNullOrWhiteSpace(preferredServer) ||
                    result.Exists(n => string.Equals(n, preferredServer, StringComparison.OrdinalIgnoreCase)))
                {
                    return result;
                }

                if (best == null)
                {
                    best = result;
                }
            }

            return best ?? new List<string>();
        }

        /// <summary>
        /// EnumChildWindows visits all descendants of the window, not only direct children, so
        /// nested trees are found too.
        /// </summary>
        private static List<IntPtr> FindTreeViews(IntPtr window)
        {
            var trees = new List<IntPtr>();
            EnumChildWindows(window, (hWnd, _) =>
            {
                var className = new StringBuilder(256);
                // Class names longer than the buffer capacity are truncated.
                GetClassName(hWnd, className, className.Capacity);
                var cls = className.ToString();
                // Any class name containing "TreeView", in any case, is accepted, such as the
                // standard SysTreeView32.
                if (cls.IndexOf("SysTreeView32", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cls.IndexOf("TreeView", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    trees.Add(hWnd);
                }
                // Returning true continues enumeration, so every matching tree is collected.
                return true;
            }, IntPtr.Zero);
            return trees;
        }

        /// <summary>
        /// Case-insensitive substring test against the localized titles listed below; an empty
        /// caption never matches.
        /// </summary>
        private static bool LooksLikeObjectExplorer(string caption)
        {
            if (string.IsNullOrWhiteSpace(caption))
            {
                return false;
            }

            foreach (var keyword in new[]
            {
                "Object Explorer", "对象资源管理器", "オブジェクト エクスプローラー",
                "개체 탐색기", "Explorateur d'objets", "Explorador de objetos", "Objekt-Explorer"
            })
            {
                if (caption.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// TVGN_ROOT yields the first top-level node and TVGN_NEXT walks its siblings until a zero
        /// handle, so child nodes are never visited.
        /// </summary>
        private static List<RootItem> ReadRootItems(IntPtr tree)
        {
            var result = new List<RootItem>();
            var item = SendMessage(tree, TvmGetNextItem, (IntPtr)TvgnRoot, IntPtr.Zero);
            while (item != IntPtr.Zero)
            {
                var text = ReadItemText(tree, item);
                // Nodes with blank text are dropped, and the kept text is trimmed.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    result.Add(new RootItem { Handle = item, Text = text.Trim() });
                }
                item = SendMessage(tree, TvmGetNextItem, (IntPtr)TvgnNext, item);
            }
            return result;
        }

        /// <summary>
        /// Mirrors the native TVITEMW layout field by field, so the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TvItem
        {
            public uint mask;
            public IntPtr hItem;
            public uint state;
            public uint stateMask;
            public IntPtr pszText;
            public int cchTextMax;
            public int iImage;
            public int iSelectedImage;
            public int cChildren;
            public IntPtr lParam;
        }

        /// <summary>
        /// Pairs a node handle with its trimmed text so callers can both compare and select it.
        /// </summary>
        private sealed class RootItem
        {
            public IntPtr Handle;
            public string Text;
        }

        /// <summary>
        /// Returns null when TVM_GETITEMW reports failure; both unmanaged buffers are freed in
        /// finally blocks on every path.
        /// </summary>
        private static string ReadItemText(IntPtr tree, IntPtr item)
        {
            // 1024 characters times 2 bytes gives a 2048-byte buffer for the node text.
            var textPtr = Marshal.AllocHGlobal(TextBufferLength * 2);
            try
            {
                var tvItem = new TvItem
                {
                    mask = TvifText,
                    hItem = item,
                    pszText = textPtr,
                    cchTextMax = TextBufferLength
                };

                var structPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TvItem)));
                try
                {
                    // false because the freshly allocated block holds no prior structure that
                    // would need freeing.
                    Marshal.StructureToPtr(tvItem, structPtr, false);
                    var result = SendMessage(tree, TvmGetItemW, IntPtr.Zero, structPtr);
                    if (result == IntPtr.Zero)
                    {
                        return null;
                    }

                    // The control may point pszText at its own storage instead of copying into the
                    // buffer, so the structure is read back before the string.
                    tvItem = (TvItem)Marshal.PtrToStructure(structPtr, typeof(TvItem));
                    return Marshal.PtrToStringUni(tvItem.pszText);
                }
                finally
                {
                    Marshal.FreeHGlobal(structPtr);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(textPtr);
            }
        }
    }
}
