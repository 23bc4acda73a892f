/*
 * Adds three package commands to the SQL editor's right-click popup menus through the shell
 * command-bar API. It keeps retrying until such a menu exists, and after that it re-adds the items
 * for a while. Install scans every command bar, uses LooksLikeSqlEditorMenu to pick SQL editor
 * popups and calls Add for each command name and caption pair. If no menu matches, a one-shot
 * 3-second timer calls Install again, up to 20 attempts in all. After a success, a 10-second timer
 * runs Reinforce about thirty times so that items missing from the menu are put back. Add skips a
 * caption already on the bar, so repeated passes do not create duplicates.
 */
using System;
using System.Collections.Generic;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.Shell.Interop;

namespace MSSQLTool
{
    internal static class EditorContextMenuInstaller
    {
        /// <summary>
        /// Canonical command names, paired by index with Captions; both arrays must keep the same
        /// length and order, because the loops read Captions at each position of CommandNames.
        /// </summary>
        private static readonly string[] CommandNames = new[]
        {
            "MSSQLTool.FixAtCaretContextMenu",
            "MSSQLTool.RenameSymbolContextMenu",
            "MSSQLTool.QualifyObjectNamesContextMenu"
        };

        /// <summary>
        /// Source captions in the Chinese text that ShellLocalization uses as keys; Add translates
        /// each one to the current language before checking or setting it.
        /// </summary>
        private static readonly string[] Captions = new[]
        {
            "修复光标处的问题",
            "重命名",
            "为对象名添加架构"
        };

        /// <summary>
        /// Bars Reinforce has already logged, keyed as name plus '|' plus the numeric bar type and
        /// compared ordinally; it only keeps each distinct bar from being logged more than once.
        /// </summary>
        private static readonly HashSet<string> seenBars =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Set once a pass finds at least one matching menu; after that Install returns at once,
        /// which ends the retry chain and keeps the reinforce timer from being started again.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Counts Install calls that got past the guard. A retry is scheduled only while this is
        /// below 20, so the 20th failed attempt leaves attempts = 20 and schedules nothing more.
        /// </summary>
        private static int attempts;
        /// <summary>
        /// Tick count of the reinforce timer; a non-zero value also marks that a timer has already
        /// been started and has ticked.
        /// </summary>
        private static int reinforceTicks;
        /// <summary>
        /// Makes Reinforce log the full caption list of only the first matching bar that has any
        /// controls.
        /// </summary>
        private static bool loggedComposition;

        /// <summary>
        /// Does nothing when the menu is already installed or an argument is null; otherwise it
        /// runs one scan pass and then starts either the reinforce timer or a retry.
        /// </summary>
        public static void Install(DTE2 dte, IVsProfferCommands3 proffer)
        {
            if (installed || dte == null || proffer == null)
            {
                return;
            }

            attempts++;
            var found = false;
            try
            {
                if (!(dte.CommandBars is CommandBars commandBars))
                {
                    // Thrown, not returned, so the retry below is still scheduled.
                    throw new InvalidOperationException("The command bars are not available yet.");
                }

                // Diagnostics only: popupNames takes up to 20 popup bar names, and the control
                // lists of matched menus can add entries until it holds 25.
                var popupCount = 0;
                var matchedCount = 0;
                var popupNames = new List<string>();
                foreach (CommandBar bar in commandBars)
                {
                    // A failure on one bar, such as a COM object that throws on Type or Name, is
                    // swallowed so the scan goes on with the next bar.
                    try
                    {
                        if (bar.Type == MsoBarType.msoBarTypePopup)
                        {
                            popupCount++;
                            if (popupNames.Count < 20)
                            {
                                popupNames.Add(bar.Name + " / " + bar.NameLocal);
                            }
                        }

                        if (!LooksLikeSqlEditorMenu(bar))
                        {
                            continue;
                        }

                        matchedCount++;
                        found = true;
                        // The counts before and after are logged, so a pass that added nothing
                        // shows two equal numbers.
                        var before = SafeControlCount(bar);
                        for (var index = 0; index < CommandNames.Length; index++)
                        {
                            Add(proffer, bar, CommandNames[index], Captions[index]);
                        }

                        MSSQLToolPackage._logger?.Info(
                            "CTX-MENU bar='" + bar.NameLocal + "' before=" + before + " after=" + SafeControlCount(bar));
                        if (popupNames.Count < 25)
                        {
                            popupNames.Add("menu controls: " + SafeCaptions(bar));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                MSSQLToolPackage._logger?.Info(
                    "CTX-MENU attempt=" + attempts + " popups=" + popupCount + " matched=" + matchedCount);
                if (popupNames.Count > 0)
                {
                    MSSQLToolPackage._logger?.Info("CTX-MENU popup names: " + string.Join(" | ", popupNames));
                }
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not add the editor context menu items.");
            }

            // found is set only inside the scan, so an exception before any match falls through to
            // the retry branch.
            if (found)
            {
                installed = true;
                ScheduleReinforce(dte, proffer);
            }
            else if (attempts < 20)
            {
                ScheduleRetry(dte, proffer);
            }
        }

        /// <summary>
        /// Starts the periodic re-add timer. It ticks every 10 seconds, calls Reinforce on ticks 1
        /// to 30 and stops itself on tick 31, which gives about 300 seconds of reinforcement.
        /// </summary>
        private static void ScheduleReinforce(DTE2 dte, IVsProfferCommands3 proffer)
        {
            // A timer that has already ticked blocks a second one; Install reaches this point only
            // once anyway, because installed is set first.
            if (reinforceTicks > 0)
            {
                return;
            }

            try
            {
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(10)
                };

                timer.Tick += (_, __) =>
                {
                    reinforceTicks++;
                    if (reinforceTicks > 30)
                    {
                        timer.Stop();
                        return;
                    }

                    Reinforce(dte, proffer);
                };
                timer.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the same matching and Add calls as Install but has no retry or attempt count;
        /// because Add checks captions, each pass adds only the items missing from a bar.
        /// </summary>
        private static void Reinforce(DTE2 dte, IVsProfferCommands3 proffer)
        {
            try
            {
                if (!(dte.CommandBars is CommandBars commandBars))
                {
                    return;
                }

                foreach (CommandBar bar in commandBars)
                {
                    try
                    {
                        if (!LooksLikeSqlEditorMenu(bar))
                        {
                            continue;
                        }

                        // HashSet.Add returns false for a key that is already present, so each bar
                        // is logged once however many ticks see it.
                        if (seenBars.Add(bar.Name + "|" + (int)bar.Type))
                        {
                            MSSQLToolPackage._logger?.Info(
                                "CTX-MENU hit bar='" + bar.NameLocal + "' name='" + bar.Name +
                                "' type=" + bar.Type + " count=" + SafeControlCount(bar));
                        }

                        if (!loggedComposition && SafeControlCount(bar) > 0)
                        {
                            loggedComposition = true;
                            MSSQLToolPackage._logger?.Info(
                                "CTX-MENU composition bar='" + bar.NameLocal + "' count=" + SafeControlCount(bar) +
                                " captions: " + SafeCaptions(bar));
                        }

                        for (var index = 0; index < CommandNames.Length; index++)
                        {
                            Add(proffer, bar, CommandNames[index], Captions[index]);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// One-shot timer: the tick handler stops the timer before calling Install, so each failed
        /// attempt schedules exactly one new attempt 3 seconds later.
        /// </summary>
        private static void ScheduleRetry(DTE2 dte, IVsProfferCommands3 proffer)
        {
            try
            {
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                timer.Tick += (_, __) =>
                {
                    timer.Stop();
                    Install(dte, proffer);
                };
                timer.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only popups qualify. A known exact name matches at once, with the English name compared
        /// case-insensitively and the localized name compared exactly. Otherwise either name must
        /// contain "SQL", and then some control caption must contain one of two query-menu texts.
        /// </summary>
        private static bool LooksLikeSqlEditorMenu(CommandBar bar)
        {
            try
            {
                if (bar.Type != MsoBarType.msoBarTypePopup)
                {
                    return false;
                }

                var name = bar.Name ?? string.Empty;
                var localName = bar.NameLocal ?? string.Empty;
                if (string.Equals(name, "SQL Files Editor Context", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(localName, "SQL 文件编辑器上下文", StringComparison.Ordinal))
                {
                    return true;
                }

                if (name.IndexOf("SQL", StringComparison.OrdinalIgnoreCase) < 0 &&
                    localName.IndexOf("SQL", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            // SQL editor context menus contain "查询选项" / "显示估计的执行计划".
            try
            {
                // Access-key markers are stripped first, so a caption with "&" inside its text
                // still contains the searched words.
                foreach (CommandBarControl control in bar.Controls)
                {
                    var caption = control?.Caption;
                    if (string.IsNullOrEmpty(caption))
                    {
                        continue;
                    }

                    caption = caption.Replace("&", string.Empty).Trim();
                    if (caption.IndexOf("查询选项", StringComparison.Ordinal) >= 0 ||
                        caption.IndexOf("显示估计的执行计划", StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Also reached when the controls cannot be enumerated.
            return false;
        }

        /// <summary>
        /// Adds one command to the bar unless a control with the same translated caption is already
        /// there; any failure is logged at debug level and not rethrown.
        /// </summary>
        private static void Add(IVsProfferCommands3 proffer, CommandBar bar, string canonicalName, string caption)
        {
            try
            {
                // The caption as ShellLocalization shows it in the current language, so the
                // check below also finds the items it has translated.
                caption = ShellLocalization.TranslateCommandCaption(caption);
                if (ContainsCaption(bar, caption))
                {
                    return;
                }

                // Appends at the end of the bar (position = current count). The caption is then
                // overwritten with that text.
                proffer.AddCommandBarControl(canonicalName, bar, (uint)bar.Controls.Count, 24u, out var commandBarControl);
                // The new control comes back as a plain object; the caption is written only when
                // it is a CommandBarControl and the translated text is not empty.
                if (commandBarControl is CommandBarControl control && !string.IsNullOrEmpty(caption))
                {
                    try
                    {
                        control.Caption = caption;
                    }
                    catch (Exception)
                    {
                    }
                }

                MSSQLToolPackage._logger?.Info(
                    "CTX-MENU added='" + caption + "' bar='" + bar.NameLocal + "' ok=" + (commandBarControl != null));
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not add context menu command " + canonicalName);
            }
        }

        /// <summary>
        /// Returns -1 when a bar has no controls collection or throws, so log lines show -1 instead
        /// of failing.
        /// </summary>
        private static int SafeControlCount(CommandBar bar)
        {
            try
            {
                return bar.Controls == null ? -1 : bar.Controls.Count;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Joins up to 30 non-empty captions, with '&amp;' removed and trimmed, using " | ". If
        /// enumeration throws partway it returns what was read so far, and "(empty)" when nothing
        /// was read.
        /// </summary>
        private static string SafeCaptions(CommandBar bar)
        {
            var captions = new List<string>();
            try
            {
                foreach (CommandBarControl control in bar.Controls)
                {
                    if (control == null)
                    {
                        continue;
                    }

                    var caption = control.Caption;
                    if (!string.IsNullOrEmpty(caption))
                    {
                        captions.Add(caption.Replace("&", string.Empty).Trim());
                        if (captions.Count >= 30)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return captions.Count == 0 ? "(empty)" : string.Join(" | ", captions);
        }

        /// <summary>
        /// Each existing caption has '&amp;' removed and is trimmed, then compared ordinally with
        /// the given text, which is used as passed in. Returns false when enumeration fails.
        /// </summary>
        private static bool ContainsCaption(CommandBar bar, string caption)
        {
            try
            {
                foreach (CommandBarControl control in bar.Controls)
                {
                    var existingCaption = control?.Caption;
                    if (!string.IsNullOrEmpty(existingCaption) &&
                        string.Equals(existingCaption.Replace("&", string.Empty).Trim(), caption, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
