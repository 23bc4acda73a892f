/*
 * Adds the extension's three refactoring and fix commands to the WPF context menu of editable SQL
 * views. For each such view it attaches a ContextMenuOpening handler that runs even for events
 * already marked handled. On each opening, it finds the menu through the clicked element and
 * counts how many items carry SQL-specific headers. If the menu qualifies and is not yet extended,
 * it appends a separator and one item per caption and id pair. The static loggedOnce flag is
 * shared across all views, and each failure is logged at Debug level and swallowed.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using MSSQLTool.Rendering;

namespace MSSQLTool
{
    // Listens for ContextMenuOpening on SQL editor views and appends the extension's
    // commands to the SQL context menu; each item runs its command through the global
    // menu command service.
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("SQL")]
    [ContentType("SQL Server Tools")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal sealed class EditorContextMenuHook : IWpfTextViewCreationListener
    {
        /// <summary>
        /// Both early-return paths in OnContextMenuOpening share this flag, so only the first of
        /// their two info messages is ever written in the process.
        /// </summary>
        private static bool loggedOnce;

        /// <summary>
        /// Invoke pairs this GUID with each id to build the CommandID that it passes to
        /// GlobalInvoke.
        /// </summary>
        private static readonly Guid CommandSet = new Guid("45457e02-6dec-4a4d-ab22-c9ee126d23c5");

        /// <summary>
        /// Captions and CommandIds run in parallel by index, so Captions[i] labels the item that
        /// runs CommandIds[i]. Append loops over CommandIds.Length, so both arrays need the same
        /// length and order.
        /// </summary>
        private static readonly string[] Captions = new[]
        {
            "修复光标处的问题", "重命名", "为对象名添加架构"
        };

        private static readonly int[] CommandIds = new[]
        {
            FixAtCaretCommand.ContextMenuCommandId, RefactoringCommands.RenameCommandId, RefactoringCommands.QualifyCommandId
        };

        // Sections found in the SQL editor menu, in the Chinese and the English shell; requiring
        // a couple avoids mistaking some other menu on these views for the SQL one.
        private static readonly string[] SqlMarkers =
            {
                "查询选项", "显示估计的执行计划", "IntelliSense", "包括实际执行计划",
                "Query Options", "Display Estimated Execution Plan", "Include Actual Execution Plan"
            };

        public void TextViewCreated(IWpfTextView textView)
        {
            // The true argument (handledEventsToo) lets the handler run even if an earlier handler
            // marked the event handled. A null view is skipped by the null-conditional operator.
            try
            {
                // ContextMenuOpening is a routed event; on the view it fires before the menu is shown.
                textView?.VisualElement.AddHandler(FrameworkElement.ContextMenuOpeningEvent,
                    new ContextMenuEventHandler(OnContextMenuOpening), true);
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "CTX-WPF could not attach the context menu hook.");
            }
        }

        private static void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                // Text elements such as a Run are not FrameworkElements, so the handler falls back
                // to Source when the innermost element is not one.
                var source = e.OriginalSource as FrameworkElement ?? e.Source as FrameworkElement;
                if (source == null)
                {
                    return;
                }

                // The menu comes from the element the event started on, not from the view itself.
                // If that element has none, nothing is added for this opening.
                var menu = source.ContextMenu ?? ContextMenuService.GetContextMenu(source);
                if (menu == null)
                {
                    if (!loggedOnce)
                    {
                        loggedOnce = true;
                        MSSQLToolPackage._logger?.Info("CTX-WPF menu opening on " + source.GetType().Name +
                                                       " without a WPF ContextMenu.");
                    }

                    return;
                }

                // Only the SQL menu is touched.
                if (!LooksLikeSqlMenu(menu))
                {
                    if (!loggedOnce)
                    {
                        loggedOnce = true;
                        MSSQLToolPackage._logger?.Info("CTX-WPF saw a menu with " + menu.Items.Count +
                                                       " items that is not the SQL menu.");
                    }

                    return;
                }

                Append(menu);
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "CTX-WPF failed while handling ContextMenuOpening.");
            }
        }

        /// <summary>
        /// Each item adds at most one hit because of the inner break, and the method returns as
        /// soon as two items match. For example, items "Query Options..." and "Display Estimated
        /// Execution Plan" reach two hits at the second item and return true. A single header that
        /// contains two markers still counts once.
        /// </summary>
        private static bool LooksLikeSqlMenu(ContextMenu menu)
        {
            var hits = 0;

            foreach (object item in menu.Items)
            {
                var header = HeaderText(item);
                // Separators and items whose header is not a string give null here and are
                // skipped.
                if (string.IsNullOrEmpty(header))
                {
                    continue;
                }

                foreach (var marker in SqlMarkers)
                {
                    if (header.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hits++;
                        break;
                    }
                }

                if (hits >= 2)
                {
                    return true;
                }
            }

            return false;
        }

        private static string HeaderText(object item)
        {
            return (item as MenuItem)?.Header as string;
        }

        private static void Append(ContextMenu menu)
        {
            // Append runs on every opening of a SQL menu, and this check keeps repeated openings
            // of the same menu from adding a second separator and set of items.
            if (ContainsOurItems(menu))
            {
                return;
            }

            menu.Items.Add(new Separator());

            for (var i = 0; i < CommandIds.Length; i++)
            {
                // The for-loop variable i is a single variable shared by all iterations. If the
                // lambda captured i directly, every item would see i == 3 after the loop, so the
                // id is copied to a per-iteration local first.
                var commandId = CommandIds[i];
                var item = new MenuItem { Header = ShellLocalization.TranslateCommandCaption(Captions[i]) };
                item.Click += (_, __) => Invoke(commandId);
                menu.Items.Add(item);
            }

            MSSQLToolPackage._logger?.Info("CTX-WPF added " + CommandIds.Length +
                                           " items to the SQL editor context menu.");
        }

        private static bool ContainsOurItems(ContextMenu menu)
        {
            foreach (object item in menu.Items)
            {
                var header = HeaderText(item);
                // The menu counts as already extended when any item's header exactly matches the
                // second caption as shown. A host item with that same header would also suppress
                // appending.
                if (!string.IsNullOrEmpty(header) && string.Equals(header, ShellLocalization.TranslateCommandCaption(Captions[1]), StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The service is looked up on every click, and the click does nothing if it is
        /// unavailable. Exceptions thrown by the command are logged rather than passed into WPF
        /// click handling.
        /// </summary>
        private static void Invoke(int commandId)
        {
            try
            {
                var service = Microsoft.VisualStudio.Shell.Package.GetGlobalService(
                    typeof(System.ComponentModel.Design.IMenuCommandService))
                    as System.ComponentModel.Design.IMenuCommandService;

                service?.GlobalInvoke(new System.ComponentModel.Design.CommandID(CommandSet, commandId));
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "CTX-WPF could not invoke command " + commandId + ".");
            }
        }
    }
}
