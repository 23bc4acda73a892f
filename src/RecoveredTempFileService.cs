/*
 * Collects query files named SQLQuery*.sql* that sit directly in the folder from Path.GetTempPath
 * and relocates them into a RecoveredQueries folder under AppPaths.Root. TryMoveStaleTempFiles
 * moves files that no editor has open on disk. RearrangeOpenDocuments saves open ones to the new
 * place, points or reopens the tab there, and deletes the temp copy. Schedule runs the disk move
 * once right away and then repeats both steps on a short timer. Every failure is logged at Debug
 * level and swallowed, so one bad file or document does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using EnvDTE;

namespace MSSQLTool
{
    internal static class RecoveredTempFileService
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Non-null only while a run of timed passes is in progress; passes counts the ticks of
        /// that run.
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer timer;
        private static int passes;
        /// <summary>
        /// Set to 1 while RearrangeOpenDocuments runs and 0 otherwise; swapped with Interlocked as
        /// a reentry guard.
        /// </summary>
        private static int rearranging;

        public static void Schedule()
        {
            // Must run on the UI thread, which also makes the DispatcherTimer tick there.
            ThreadHelper.ThrowIfNotOnUIThread();
            TryMoveStaleTempFiles();
            // A call while a run is active only does the immediate move and leaves the existing
            // timer alone.
            if (timer != null)
            {
                return;
            }

            passes = 0;
            timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            timer.Tick += (_, __) =>
            {
                try
                {
                    TryMoveStaleTempFiles();
                    RearrangeOpenDocuments();
                }
                catch (Exception ex)
                {
                    MSSQLToolPackage._logger?.Debug(ex, "Could not rearrange the recovered query files.");
                }

                // Three ticks at two seconds stop the timer about six seconds after start.
                // Clearing the field lets a later Schedule start a fresh run.
                passes++;
                if (passes >= 3)
                {
                    timer.Stop();
                    timer = null;
                }
            };
            timer.Start();
        }

        // A file open at move time is skipped and retried on a later pass.
        public static int TryMoveStaleTempFiles()
        {
            int moved = 0;
            try
            {
                string temp = TrimSeparator(Path.GetTempPath());
                if (!Directory.Exists(temp))
                {
                    return 0;
                }

                // Open paths are compared case-insensitively against the full paths EnumerateFiles
                // returns, which are built from the trimmed temp folder.
                HashSet<string> open = OpenDocumentPaths();
                string target = TargetFolder;
                Directory.CreateDirectory(target);
                // The pattern only matches files directly in temp, not in its subfolders.
                foreach (string path in Directory.EnumerateFiles(temp, "SQLQuery*.sql*"))
                {
                    try
                    {
                        if (open.Contains(path))
                        {
                            continue;
                        }

                        // Each move gets a fresh timestamped name, so an existing copy with the
                        // same name is not hit.
                        string destination = UniquePath(target, Path.GetFileName(path));
                        File.Move(path, destination);
                        moved++;
                        MSSQLToolPackage._logger?.Info($"Moved a recovery-temp query file: {path} -> {destination}");
                    }
                    catch (Exception moveEx)
                    {
                        MSSQLToolPackage._logger?.Debug(moveEx, $"Could not move recovery-temp query file: {path}");
                    }
                }
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not scan the recovery-temp query files.");
            }

            return moved;
        }

        public static int RearrangeOpenDocuments()
        {
            // A call that arrives while another is still running returns 0 at once; the finally
            // block releases the flag.
            if (Interlocked.Exchange(ref rearranging, 1) == 1)
            {
                return 0;
            }

            int rearranged = 0;
            try
            {
                DTE2 dte = ServiceCache.ExtensibilityModel as DTE2
                    ?? Package.GetGlobalService(typeof(DTE)) as DTE2;
                if (dte?.Documents == null)
                {
                    return 0;
                }

                string temp = TrimSeparator(Path.GetTempPath());
                string target = TargetFolder;
                Directory.CreateDirectory(target);
                // Documents are copied out first so that closing and opening tabs inside the loop
                // does not change the collection being walked.
                var snapshot = new List<Document>();
                foreach (Document document in dte.Documents)
                {
                    snapshot.Add(document);
                }

                foreach (Document document in snapshot)
                {
                    try
                    {
                        string path = document.FullName;
                        if (!IsTempQueryPath(path, temp))
                        {
                            continue;
                        }

                        // A document whose temp file no longer exists on disk is skipped.
                        if (!File.Exists(path))
                        {
                            continue;
                        }

                        string destination = UniquePath(target, Path.GetFileName(path));
                        // Save with a path writes the buffer to the new file; the loop goes on
                        // only if that file then exists.
                        document.Save(destination);
                        if (!File.Exists(destination))
                        {
                            continue;
                        }

                        bool rebound = false;
                        try
                        {
                            // If the document now reports the destination as its name, the tab
                            // already points at the new file and needs no reopen.
                            rebound = string.Equals(document.FullName, destination, StringComparison.OrdinalIgnoreCase);
                        }
                        catch (Exception)
                        {
                        }

                        bool replaced = false;
                        // Otherwise the old tab is closed without saving and the copy is opened in
                        // its place; each step may fail on its own.
                        if (!rebound)
                        {
                            try
                            {
                                document.Close(vsSaveChanges.vsSaveChangesNo);
                                replaced = true;
                            }
                            catch (Exception closeEx)
                            {
                                MSSQLToolPackage._logger?.Debug(closeEx, "Could not close the old recovered tab.");
                            }

                            try
                            {
                                dte.ItemOperations.OpenFile(destination, EnvDTE.Constants.vsViewKindPrimary);
                            }
                            catch (Exception openEx)
                            {
                                MSSQLToolPackage._logger?.Debug(openEx, "Could not reopen the recovered query copy.");
                            }
                        }

                        // Counted once the copy exists on disk, even if closing or reopening
                        // failed.
                        rearranged++;
                        MSSQLToolPackage._logger?.Info($"Moved an open recovered query to: {destination}");
                        // The temp file is deleted only when the tab was rebound or the old tab
                        // was closed, so a tab still open on it keeps its file.
                        if (rebound || replaced)
                        {
                            TryDelete(path);
                        }
                    }
                    catch (Exception docEx)
                    {
                        MSSQLToolPackage._logger?.Debug(docEx, "Could not move an open recovered query.");
                    }
                }
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, "Could not rearrange the open recovered queries.");
            }
            finally
            {
                Interlocked.Exchange(ref rearranging, 0);
            }

            return rearranged;
        }

        private static HashSet<string> OpenDocumentPaths()
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                DTE2 dte = ServiceCache.ExtensibilityModel as DTE2
                    ?? Package.GetGlobalService(typeof(DTE)) as DTE2;
                if (dte?.Documents == null)
                {
                    return paths;
                }

                foreach (Document document in dte.Documents)
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(document.FullName))
                        {
                            paths.Add(document.FullName);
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

            return paths;
        }

        private static bool IsTempQueryPath(string path, string temp)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                // Matches only a file directly in temp: its trimmed parent folder must equal temp,
                // ignoring case.
                if (!string.Equals(TrimSeparator(Path.GetDirectoryName(path) ?? string.Empty), temp, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                string name = Path.GetFileName(path) ?? string.Empty;
                // The name must start with SQLQuery and contain .sql anywhere, close to the
                // SQLQuery*.sql* pattern used for the disk scan.
                return name.StartsWith("SQLQuery", StringComparison.OrdinalIgnoreCase)
                    && name.IndexOf(".sql", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string TargetFolder => Path.Combine(AppPaths.Root, "RecoveredQueries");

        private static string UniquePath(string folder, string fileName)
        {
            string stem = Path.GetFileNameWithoutExtension(fileName);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            // The extension is always .sql. SQLQuery1.sql becomes SQLQuery1_<stamp>.sql; if that
            // exists, SQLQuery1_<stamp>_1.sql, then _2 and so on.
            string path = Path.Combine(folder, $"{stem}_{stamp}.sql");
            int attempt = 1;
            while (File.Exists(path))
            {
                path = Path.Combine(folder, $"{stem}_{stamp}_{attempt++}.sql");
            }

            return path;
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Debug(ex, $"Could not delete the old recovery-temp query file: {path}");
            }
        }

        private static string TrimSeparator(string path)
        {
            // Trailing separators are removed so a temp path ending in a backslash equals the
            // directory name of a file inside it; null becomes empty.
            return (path ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
