using System;
using System.IO;

namespace MSSQLTool
{
    /// <summary>
    /// Renames the history database files once per process: the old "query-history.db" becomes
    /// "execution-history.db", then "query-text-history.db" becomes "query-history.db". The first move
    /// happens only in that old layout, when query-text-history.db is there to take the name.
    /// A file is only moved when its target does not exist yet.
    /// </summary>
    internal static class HistoryDatabaseMigration
    {
        private static readonly object SyncRoot = new object();

        private static bool completed;

        internal static void EnsureMigrated()
        {
            lock (SyncRoot)
            {
                if (completed)
                {
                    return;
                }

                // Marked done before the work starts, so a missing folder or a failed move still
                // counts as done and nothing retries during this process.
                completed = true;
                try
                {
                    string folder = AppPaths.QueryHistoryFolder;
                    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    {
                        return;
                    }

                    // Order matters: the old query-history.db must be moved away first, or the
                    // second move would find its target taken and be skipped.
                    if (File.Exists(Path.Combine(folder, "query-text-history.db")))
                        MoveIfMissing(Path.Combine(folder, "query-history.db"), Path.Combine(folder, "execution-history.db"));
                    MoveIfMissing(Path.Combine(folder, "query-text-history.db"), Path.Combine(folder, "query-history.db"));
                }
                catch (Exception ex)
                {
                    MSSQLToolPackage._logger?.Debug(ex, "Could not migrate the history database file names.");
                }
            }
        }

        private static void MoveIfMissing(string oldPath, string newPath)
        {
            if (!File.Exists(oldPath) || File.Exists(newPath))
            {
                return;
            }

            // The -wal and -shm files follow only after the main file has moved; a failed sidecar
            // move is ignored.
            File.Move(oldPath, newPath);
            MoveSidecar(oldPath, newPath, "-wal");
            MoveSidecar(oldPath, newPath, "-shm");
        }

        private static void MoveSidecar(string oldPath, string newPath, string suffix)
        {
            try
            {
                if (File.Exists(oldPath + suffix) && !File.Exists(newPath + suffix))
                {
                    File.Move(oldPath + suffix, newPath + suffix);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
