/*
 * Keeps snapshots of query-window text in one SQLite table, where each row is one distinct text
 * within a group, and lets callers capture, search, list, re-key, delete and import those
 * snapshots. Every read, write and import first calls EnsureInitialized, which creates or migrates
 * the table once and caches any failure, then opens a fresh connection to DatabasePath while
 * holding SyncRoot. Writes from TryInsert and from both import paths funnel through
 * InsertWithDatabase, which derives the group key and either bumps the existing row with the same
 * group and content hash or adds a new one. Reads build parameterized LIKE and equality filters,
 * and the grouped listing collapses each group to its newest matching row. Times are stored as
 * fixed-width local strings, so text ordering in SQL matches time ordering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MSSQLTool
{
    /// <summary>
    /// Captures the TEXT of query windows so queries that were never saved are still
    /// searchable. Snapshots are kept in a local SQLite file.
    /// </summary>
    ///
    /// <remarks>
    /// <para><b>Grouping.</b> Captures carry a <see cref="QueryTextHistoryEntry.GroupKey"/>
    /// describing what the text is about: one open tab — or one saved file — is one group.
    /// Identical text in the same group updates the existing row in place (count and last
    /// time) instead of adding another; changed text is stored as a new version of the
    /// group.</para>
    /// </remarks>
    public static class QueryTextHistoryStore
    {
        /// <summary>
        /// Guards the initialization fields and also wraps every connection this class opens, so
        /// within the process only one of these operations touches the database at a time.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Read without the lock on the fast path of EnsureInitialized; it is set to true only
        /// after initializationError has been written, for success and for a caught exception
        /// alike.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Null means the last initialization succeeded. Otherwise it holds the message that
        /// EnsureInitialized keeps returning until ResetForDataFolderChange clears it.
        /// </summary>
        private static string initializationError;

        /// <summary>
        /// Combined with AppPaths.QueryHistoryFolder by DatabasePath; the name itself never
        /// changes.
        /// </summary>
        public const string DatabaseFileName = "query-history.db";

        /// <summary>
        /// Recomputed on every access rather than cached, so a switched data folder takes effect as
        /// soon as initialization is reset.
        /// </summary>
        public static string DatabasePath
        {
            get { return Path.Combine(AppPaths.QueryHistoryFolder, DatabaseFileName); }
        }

        /// <summary>
        /// Exposes the cached failure without attempting initialization.
        /// </summary>
        public static string InitializationError { get { return initializationError; } }

        /// <summary>
        /// The data folder was switched. Forgets the initialization state so the next call
        /// opens the database at the new location.
        /// </summary>
        internal static void ResetForDataFolderChange()
        {
            // Both fields are cleared under the same lock EnsureInitialized uses, so the next call
            // reruns table creation and every migration against the new DatabasePath.
            lock (SyncRoot)
            {
                initialized = false;
                initializationError = null;
            }
        }

        /// <summary>
        /// Double-checked initialization that returns true only when no error is cached. A caught
        /// exception is cached and not retried, but a failure of the shared SQLite layer (the early
        /// return below) leaves initialized false, so that case is retried on the next call.
        /// </summary>
        public static bool EnsureInitialized(out string error)
        {
            // Lock-free fast path for the common case where setup already ran; the out error
            // mirrors the cached value.
            if (initialized) { error = initializationError; return error == null; }
            lock (SyncRoot)
            {
                // Checked again after taking the lock, because another thread may have completed
                // initialization while this one waited.
                if (initialized) { error = initializationError; return error == null; }
                try
                {
                    // The shared SQLite layer has to be ready before any connection can be opened
                    // here; its error is cached and returned, but initialized is not set.
                    if (!QueryHistorySqliteStore.EnsureInitialized(out error))
                    {
                        initializationError = error;
                        return false;
                    }

                    // One connection is used for creation, column upgrade, backfill, regrouping
                    // and indexing, in that order.
                    using (var database = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                    {
                        // Columns default to empty strings so later code can compare with ''
                        // instead of handling NULL; CaptureCount starts at 1 for a first sighting.
                        database.Execute(
                            @"
                            CREATE TABLE IF NOT EXISTS QueryTextHistory (
                                Id             INTEGER PRIMARY KEY AUTOINCREMENT,
                                ContentHash    TEXT    NOT NULL,
                                CapturedAt     TEXT    NOT NULL,
                                LastSeenAt     TEXT    NOT NULL,
                                Title          TEXT    NOT NULL DEFAULT '',
                                FilePath       TEXT    NOT NULL DEFAULT '',
                                ServerName     TEXT    NOT NULL DEFAULT '',
                                DatabaseName   TEXT    NOT NULL DEFAULT '',
                                Source         TEXT    NOT NULL DEFAULT 'MSSQLTool',
                                QueryText      TEXT    NOT NULL DEFAULT '',
                                CaptureCount   INTEGER NOT NULL DEFAULT 1,
                                GroupKey       TEXT    NOT NULL DEFAULT ''
                            );");
                        // Add the column to databases created before grouping existed, backfill
                        // the groups, and only then index.
                        if (!ColumnsOf(database, "QueryTextHistory").Contains("GroupKey"))
                            database.Execute("ALTER TABLE QueryTextHistory ADD COLUMN GroupKey TEXT NOT NULL DEFAULT '';");
                        // Runs after the column exists and before MigrateGrouping, so rows from
                        // before grouping receive a key before keys are recomputed and duplicates
                        // folded.
                        BackfillGroupKeys(database);
                        // Must come before the unique group/hash index exists on an old database,
                        // because regrouping can produce duplicate pairs that the index would
                        // reject.
                        MigrateGrouping(database);
                        // Serves Search, which orders every version by LastSeenAt descending.
                        database.Execute("CREATE INDEX IF NOT EXISTS IX_QueryTextHistory_LastSeen ON QueryTextHistory(LastSeenAt DESC);");
                        // Serves the per-group lookups: the group/hash probe in
                        // InsertWithDatabase, SearchVersions, and the correlated subqueries in
                        // SearchGroups.
                        database.Execute("CREATE INDEX IF NOT EXISTS IX_QueryTextHistory_Group ON QueryTextHistory(GroupKey, LastSeenAt DESC);");
                    }

                    // Reached only when every step above succeeded.
                    initializationError = null;
                }
                catch (Exception ex)
                {
                    // The message is cached, and initialized is set below, so later calls return
                    // this same error instead of retrying.
                    initializationError = ex.Message;
                    FeatureDiagnostics.Report("QueryTextHistory", "The query text history store could not be initialized", ex);
                }

                // Set on both success and caught failure, which makes the outcome sticky until
                // ResetForDataFolderChange.
                initialized = true;
                error = initializationError;
                return error == null;
            }
        }

        /// <summary>
        /// Returns true with inserted false for a null entry or blank text, because there is
        /// nothing to record. Otherwise inserted is true only when a new row was added, and false
        /// when an existing row with the same group and hash was bumped. The entry is modified in
        /// place: hash, times and group key are filled in.
        /// </summary>
        public static bool TryInsert(QueryTextHistoryEntry entry, out bool inserted, out string error)
        {
            inserted = false;
            error = null;
            // Blank text is treated as success rather than an error, so callers can capture empty
            // windows without special cases.
            if (entry == null || string.IsNullOrWhiteSpace(entry.QueryText))
                return true;
            if (!EnsureInitialized(out error)) return false;

            try
            {
                // A caller-supplied hash is kept as given. Deduplication compares this exact
                // string with stored hashes, so it has to follow ComputeHash's lowercase-hex form
                // to match anything.
                entry.ContentHash = string.IsNullOrEmpty(entry.ContentHash)
                    ? ComputeHash(entry.QueryText) : entry.ContentHash;
                // The default DateTime means "not set". Local time is used to match the local
                // wall-clock storage format.
                if (entry.CapturedAt == default(DateTime)) entry.CapturedAt = DateTime.Now;
                // A new row starts with both times equal; on a repeat capture, only LastSeenAt is
                // later overwritten.
                if (entry.LastSeenAt == default(DateTime)) entry.LastSeenAt = entry.CapturedAt;

                // The lock is taken after EnsureInitialized returns, which takes and releases the
                // same lock itself, so the two are never nested.
                lock (SyncRoot)
                {
                    using (var database = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                        inserted = InsertWithDatabase(database, entry);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                FeatureDiagnostics.Report("QueryTextHistory", "Writing a query text snapshot failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Takes no lock and opens no transaction. Callers must already hold SyncRoot, and the
        /// importers call it inside their own transaction. Returns true for a new row and false
        /// when an existing (GroupKey, ContentHash) row was updated instead.
        /// </summary>
        private static bool InsertWithDatabase(
            QueryHistorySqliteStore.SqliteDatabase database,
            QueryTextHistoryEntry entry)
        {
            // No tab key is passed here, so a key built at this point comes from title, path and
            // connection. Callers wanting tab grouping must set GroupKey themselves.
            if (string.IsNullOrEmpty(entry.GroupKey))
                entry.GroupKey = BuildGroupKey(entry.Title, entry.FilePath,
                    entry.ServerName, entry.DatabaseName);

            // The (GroupKey, ContentHash) pair is the identity of a row, and the unique index
            // created by MigrateGrouping enforces the same pair.
            using (var existing = database.Prepare(
                "SELECT Id FROM QueryTextHistory WHERE GroupKey = ? AND ContentHash = ? LIMIT 1;"))
            {
                existing.BindText(1, entry.GroupKey);
                existing.BindText(2, entry.ContentHash);
                // A match means this text was already captured in this group, so the row is
                // refreshed instead of duplicated.
                if (existing.Step())
                {
                    long id = existing.ColumnInt64(0);
                    // Each CASE binds the same value twice, once to test for empty and once to
                    // assign it, so empty incoming metadata keeps the stored value. For example,
                    // Title "" with ServerName "srv1" leaves Title as stored and sets ServerName
                    // to "srv1".
                    using (var update = database.Prepare(
                        @"UPDATE QueryTextHistory
                        SET LastSeenAt = ?, CaptureCount = CaptureCount + 1,
                            Title = CASE WHEN ? <> '' THEN ? ELSE Title END,
                            FilePath = CASE WHEN ? <> '' THEN ? ELSE FilePath END,
                            ServerName = CASE WHEN ? <> '' THEN ? ELSE ServerName END,
                            DatabaseName = CASE WHEN ? <> '' THEN ? ELSE DatabaseName END
                        WHERE Id = ?;"))
                    {
                        // CapturedAt is left untouched, so the row keeps the time its text first
                        // appeared in the group while LastSeenAt moves to this capture.
                        string seen = ToStorageTime(entry.LastSeenAt);
                        update.BindText(1, seen);
                        update.BindText(2, entry.Title ?? string.Empty); update.BindText(3, entry.Title ?? string.Empty);
                        update.BindText(4, entry.FilePath ?? string.Empty); update.BindText(5, entry.FilePath ?? string.Empty);
                        update.BindText(6, entry.ServerName ?? string.Empty); update.BindText(7, entry.ServerName ?? string.Empty);
                        update.BindText(8, entry.DatabaseName ?? string.Empty); update.BindText(9, entry.DatabaseName ?? string.Empty);
                        // The update targets the single row found above by its Id.
                        update.BindInt64(10, id);
                        update.StepToCompletion();
                    }
                    // False tells TryInsert and the importers that no new row was created; the
                    // importers count this as skipped.
                    return false;
                }
            }

            // CaptureCount is written as the literal 1 rather than bound, since a new row always
            // starts at one sighting.
            using (var insert = database.Prepare(
                @"INSERT INTO QueryTextHistory
                (ContentHash, CapturedAt, LastSeenAt, Title, FilePath, ServerName, DatabaseName, Source, QueryText, CaptureCount, GroupKey)
                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, 1, ?);"))
            {
                insert.BindText(1, entry.ContentHash);
                insert.BindText(2, ToStorageTime(entry.CapturedAt));
                insert.BindText(3, ToStorageTime(entry.LastSeenAt));
                insert.BindText(4, entry.Title ?? string.Empty);
                insert.BindText(5, entry.FilePath ?? string.Empty);
                insert.BindText(6, entry.ServerName ?? string.Empty);
                insert.BindText(7, entry.DatabaseName ?? string.Empty);
                // An empty Source falls back to the same name the column default uses.
                insert.BindText(8, string.IsNullOrEmpty(entry.Source) ? "MSSQLTool" : entry.Source);
                insert.BindText(9, entry.QueryText ?? string.Empty);
                insert.BindText(10, entry.GroupKey ?? string.Empty);
                insert.StepToCompletion();
            }
            // True tells callers a new version row now exists.
            return true;
        }

        /// <summary>
        /// The group a capture belongs to: the caller's tab key when one is given, otherwise
        /// a temporary query file (its path plus the title), otherwise a rooted file path,
        /// otherwise the tab's display title plus its connection.
        /// </summary>
        internal static string BuildGroupKey(string title, string filePath, string server,
            string database, string tabKey = null)
        {
            // An explicit tab key wins over everything else. It is lower-cased, so keys differing
            // only by case share a group.
            string tab = (tabKey ?? string.Empty).Trim();
            if (tab.Length > 0)
                return "tab:" + tab.ToLowerInvariant();

            // Path.IsPathRooted can throw for paths containing invalid characters, and such a path
            // is then treated as not rooted.
            string path = (filePath ?? string.Empty).Trim();
            bool rooted = false;
            if (path.Length > 0)
            {
                try { rooted = Path.IsPathRooted(path); }
                catch (Exception) { rooted = false; }
            }
            // Title falls back to the file name without extension, then to "SQL". For example, an
            // empty title with path "C:\q\report.sql" gives "report".
            string titlePart = (title ?? string.Empty).Trim();
            if (titlePart.Length == 0) titlePart = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrWhiteSpace(titlePart)) titlePart = "SQL";

            // Temp query files include the title in the key. Assuming the temp folder is C:\Temp,
            // path "C:\Temp\SQLQuery1.sql" with title "Report" gives
            // "temp:c:\temp\sqlquery1.sql|report", so the same temp file shown under another title
            // forms a separate group.
            if (rooted && IsTemporaryQueryPath(path))
                return "temp:" + path.ToLowerInvariant() + "|" + titlePart.ToLowerInvariant();

            // A saved file is keyed by path alone, so retitling the tab or switching its
            // connection keeps it in one group. For example, "D:\Scripts\A.sql" gives
            // "file:d:\scripts\a.sql".
            if (rooted) return "file:" + path.ToLowerInvariant();

            // Relative or empty paths land here. For example, title "Query 1", server "SRV",
            // database "Sales" gives "tab:query 1|srv|sales", which shares the "tab:" prefix with
            // caller-supplied tab keys.
            return "tab:" + titlePart.ToLowerInvariant() + "|" +
                (server ?? string.Empty).Trim().ToLowerInvariant() + "|" +
                (database ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// An untitled query window's file: a <c>SQLQuery*</c> or <c>~vs*</c> file directly
        /// in the temp folder.
        /// </summary>
        internal static bool IsTemporaryQueryPath(string path)
        {
            // Blank paths and paths that make Path APIs throw both count as not temporary.
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // Only the file's immediate folder is compared, so a file in a subfolder of the
                // temp folder does not match.
                string directory = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(directory)) return false;
                // Trailing separators are trimmed on both sides, so "C:\Temp\" and "C:\Temp"
                // compare equal. The comparison is case-insensitive.
                string temp = (Path.GetTempPath() ?? string.Empty).TrimEnd('\\', '/');
                if (temp.Length == 0) return false;
                if (!string.Equals(directory.TrimEnd('\\', '/'), temp,
                        StringComparison.OrdinalIgnoreCase))
                    return false;
                string name = Path.GetFileName(path) ?? string.Empty;
                // The name prefix check is case-insensitive, so "sqlquery3.sql" qualifies as well.
                return name.StartsWith("SQLQuery", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("~vs", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Recomputes every group key with the current rule, folds duplicate texts within a
        /// group and creates the unique group/hash index. Runs once per database version.
        /// </summary>
        private static void MigrateGrouping(QueryHistorySqliteStore.SqliteDatabase database)
        {
            const long GroupingVersion = 2;
            if (UserVersion(database) >= GroupingVersion) return;

            // Changes are collected first and applied only after the SELECT is disposed, so the
            // table is not modified while that statement is still stepping.
            var changes = new List<KeyValuePair<long, string>>();
            using (var statement = database.Prepare(
                "SELECT Id, Title, FilePath, ServerName, DatabaseName, GroupKey FROM QueryTextHistory;"))
            {
                while (statement.Step())
                {
                    string key = BuildGroupKey(statement.ColumnText(1), statement.ColumnText(2),
                        statement.ColumnText(3), statement.ColumnText(4));
                    // Only rows whose recomputed key differs from the stored one are rewritten,
                    // which keeps a rerun cheap.
                    if (!string.Equals(key, statement.ColumnText(5) ?? string.Empty, StringComparison.Ordinal))
                        changes.Add(new KeyValuePair<long, string>(statement.ColumnInt64(0), key));
                }
            }

            // Drop the older hash index before regrouping.
            database.Execute("DROP INDEX IF EXISTS UX_QueryTextHistory_Hash;");

            // With no key changes, the transaction is skipped, but the duplicate fold and index
            // creation below still run.
            if (changes.Count > 0)
            {
                // All key updates succeed or fail together. The catch rolls back and rethrows, so
                // EnsureInitialized caches the error and user_version stays unchanged.
                database.Execute("BEGIN;");
                try
                {
                    using (var update = database.Prepare("UPDATE QueryTextHistory SET GroupKey = ? WHERE Id = ?;"))
                    {
                        foreach (var change in changes)
                        {
                            update.BindText(1, change.Value);
                            update.BindInt64(2, change.Key);
                            update.StepToCompletion();
                        }
                    }
                    database.Execute("COMMIT;");
                }
                catch { try { database.Execute("ROLLBACK;"); } catch (Exception) { } throw; }
            }

            // Regrouping can leave the same text twice in one group; keep the newest row
            // before the unique index is created.
            database.Execute(
                @"DELETE FROM QueryTextHistory WHERE Id NOT IN
                (SELECT MAX(Id) FROM QueryTextHistory GROUP BY GroupKey, ContentHash);");
            // Creating the index would fail if any duplicate pair remained, which is why the
            // DELETE above runs first. For example, rows 3 and 9 sharing a group and hash leave
            // only row 9, and row 3's CaptureCount is not added to it.
            database.Execute(
                "CREATE UNIQUE INDEX IF NOT EXISTS UX_QueryTextHistory_GroupHash ON QueryTextHistory(GroupKey, ContentHash);");
            // Recording version 2 is what stops later initializations from repeating this
            // migration.
            database.Execute("PRAGMA user_version = 2;");
        }

        /// <summary>
        /// Reads the database's user_version; a missing row reads as 0, which makes the migration
        /// run.
        /// </summary>
        private static long UserVersion(QueryHistorySqliteStore.SqliteDatabase database)
        {
            using (var statement = database.Prepare("PRAGMA user_version;"))
                return statement.Step() ? statement.ColumnInt64(0) : 0;
        }

        /// <summary>
        /// Re-keys all versions of one group under another key, adopting the file path when
        /// one is given. Versions whose text the target group already holds are dropped.
        /// </summary>
        public static bool MoveGroup(string fromGroupKey, string toGroupKey, string filePath, out string error)
        {
            // Returns true without any change for empty or identical keys.
            error = null;
            // An empty source or target key is treated as nothing to move rather than as an error.
            if (string.IsNullOrEmpty(fromGroupKey) || string.IsNullOrEmpty(toGroupKey)) return true;
            if (string.Equals(fromGroupKey, toGroupKey, StringComparison.Ordinal)) return true;
            // Like the other writers, moving requires a usable store and returns the cached error
            // otherwise.
            if (!EnsureInitialized(out error)) return false;
            try
            {
                lock (SyncRoot)
                {
                    using (var database = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                    {
                        // The re-key and the cleanup share one transaction, so a failure rolls
                        // both back and leaves the source group intact.
                        database.Execute("BEGIN;");
                        try
                        {
                            // An empty path leaves each moved row's FilePath as it was.
                            string path = filePath ?? string.Empty;
                            // OR IGNORE skips any row whose text hash already exists under the
                            // target key, instead of aborting on the unique index; those rows stay
                            // behind under fromGroupKey. For example, if the source holds hashes A
                            // and B and the target holds B, only A moves.
                            using (var update = database.Prepare(
                                @"UPDATE OR IGNORE QueryTextHistory
                                SET GroupKey = ?, FilePath = CASE WHEN ? <> '' THEN ? ELSE FilePath END
                                WHERE GroupKey = ?;"))
                            {
                                update.BindText(1, toGroupKey);
                                update.BindText(2, path);
                                update.BindText(3, path);
                                update.BindText(4, fromGroupKey);
                                update.StepToCompletion();
                            }
                            // Removes the rows left behind by OR IGNORE: each source row whose
                            // hash the target now holds. In the example, the source's B row is
                            // deleted while the target keeps its own B row and counts.
                            using (var drop = database.Prepare(
                                @"DELETE FROM QueryTextHistory
                                WHERE GroupKey = ? AND ContentHash IN
                                      (SELECT ContentHash FROM QueryTextHistory WHERE GroupKey = ?);"))
                            {
                                drop.BindText(1, fromGroupKey);
                                drop.BindText(2, toGroupKey);
                                drop.StepToCompletion();
                            }
                            database.Execute("COMMIT;");
                        }
                        catch { try { database.Execute("ROLLBACK;"); } catch (Exception) { } throw; }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                FeatureDiagnostics.Report("QueryTextHistory", "Moving a query group failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Fills the group key of rows written before grouping existed, deriving each group
        /// from the title, file path and connection the old rows already carried.
        /// </summary>
        private static void BackfillGroupKeys(QueryHistorySqliteStore.SqliteDatabase database)
        {
            // Parallel lists: keys[i] is the group for ids[i].
            var ids = new List<long>();
            var keys = new List<string>();
            using (var statement = database.Prepare(
                "SELECT Id, Title, FilePath, ServerName, DatabaseName FROM QueryTextHistory WHERE GroupKey = '';"))
            {
                while (statement.Step())
                {
                    ids.Add(statement.ColumnInt64(0));
                    keys.Add(BuildGroupKey(statement.ColumnText(1), statement.ColumnText(2),
                        statement.ColumnText(3), statement.ColumnText(4)));
                }
            }
            // Newer databases have no empty keys, so this usually returns here without opening a
            // transaction.
            if (ids.Count == 0) return;

            // All backfilled keys are written together or not at all. The catch rolls back and
            // rethrows into EnsureInitialized.
            database.Execute("BEGIN;");
            try
            {
                // BuildGroupKey always returns a prefixed, non-empty key, so after this loop
                // commits no row is left with an empty GroupKey.
                for (int index = 0; index < ids.Count; index++)
                {
                    using (var update = database.Prepare("UPDATE QueryTextHistory SET GroupKey = ? WHERE Id = ?;"))
                    {
                        update.BindText(1, keys[index]);
                        update.BindInt64(2, ids[index]);
                        update.StepToCompletion();
                    }
                }
                database.Execute("COMMIT;");
            }
            catch { try { database.Execute("ROLLBACK;"); } catch (Exception) { } throw; }
        }

        /// <summary>
        /// Returns individual versions rather than groups, newest first. On any failure it returns
        /// the rows read so far (usually none) along with the error.
        /// </summary>
        public static List<QueryTextHistoryEntry> Search(string term, int limit, out string error)
        {
            var results = new List<QueryTextHistoryEntry>();
            error = null;
            if (!EnsureInitialized(out error)) return results;

            try
            {
                string where = string.Empty;
                var parameters = new List<object>();
                // Each space- or tab-separated word must appear in at least one of five columns,
                // and all words must match. For example, "orders sales" gives two clauses and ten
                // parameters; % and _ inside a word still act as LIKE wildcards.
                string[] words = (term ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string word in words)
                {
                    where += where.Length == 0 ? " WHERE " : " AND ";
                    where += "(QueryText LIKE ? OR Title LIKE ? OR FilePath LIKE ? OR ServerName LIKE ? OR DatabaseName LIKE ?)";
                    // Surrounding % makes each word a substring match; SQLite's LIKE ignores case
                    // for ASCII letters.
                    string like = "%" + word + "%";
                    parameters.AddRange(new object[] { like, like, like, like, like });
                }
                // The limit is clamped to 1..5000 (0 becomes 1, 10000 becomes 5000) and then
                // inlined as an invariant-culture literal rather than bound.
                int rowLimit = Math.Max(1, Math.Min(5000, limit));

                lock (SyncRoot)
                {
                    // Ordering LastSeenAt as text is chronological because ToStorageTime writes a
                    // fixed-width year-first format. Id breaks ties within the same second.
                    using (var database = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                    using (var statement = database.Prepare(
                        @"SELECT Id, ContentHash, CapturedAt, LastSeenAt, Title, FilePath,
                                ServerName, DatabaseName, Source, QueryText, CaptureCount
                            FROM QueryTextHistory" + where + @"
                            ORDER BY LastSeenAt DESC, Id DESC
                            LIMIT " + rowLimit.ToString(CultureInfo.InvariantCulture) + ";"))
                    {
                        // The parameters were added in the same order as the placeholders appear
                        // in where.
                        statement.BindAll(parameters);
                        while (statement.Step())
                        {
                            results.Add(new QueryTextHistoryEntry
                            {
                                Id = statement.ColumnInt64(0),
                                ContentHash = statement.ColumnText(1) ?? string.Empty,
                                CapturedAt = FromStorageTime(statement.ColumnText(2)),
                                LastSeenAt = FromStorageTime(statement.ColumnText(3)),
                                Title = statement.ColumnText(4) ?? string.Empty,
                                FilePath = statement.ColumnText(5) ?? string.Empty,
                                ServerName = statement.ColumnText(6) ?? string.Empty,
                                DatabaseName = statement.ColumnText(7) ?? string.Empty,
                                Source = statement.ColumnText(8) ?? string.Empty,
                                QueryText = statement.ColumnText(9) ?? string.Empty,
                                CaptureCount = (int)statement.ColumnInt64(10)
                            });
                        }
                    }
                }

                return results;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                FeatureDiagnostics.Report("QueryTextHistory", "Reading the query text history failed", ex);
                return results;
            }
        }

        /// <summary>
        /// Deleting an Id that does not exist still succeeds. Failures are only returned, not sent
        /// to FeatureDiagnostics.
        /// </summary>
        public static bool Delete(long id, out string error)
        {
            error = null;
            if (!EnsureInitialized(out error)) return false;
            try
            {
                lock (SyncRoot)
                {
                    using (var database = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                    using (var statement = database.Prepare("DELETE FROM QueryTextHistory WHERE Id = ?;"))
                    {
                        statement.BindInt64(1, id);
                        statement.StepToCompletion();
                    }
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        public static bool DeleteGroup(string groupKey, out string error)
        {
            error = null;
            // An empty key is treated as success without touching the database.
            if (string.IsNullOrEmpty(groupKey)) return true;
            if (!EnsureInitialized(out error)) return false;
            try
            {
                lock (SyncRoot)
                {
                    using (var database = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                    using (var statement = database.Prepare("DELETE FROM QueryTextHistory WHERE GroupKey = ?;"))
                    {
                        statement.BindText(1, groupKey);
                        statement.StepToCompletion();
                    }
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Returns 0 both for an empty table and for a failure, so callers have to check error to
        /// tell them apart. The count is capped at int.MaxValue.
        /// </summary>
        public static int Count(out string error)
        {
            error = null;
            if (!EnsureInitialized(out error)) return 0;
            try
            {
                lock (SyncRoot)
                {
                    using (var database = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                    using (var statement = database.Prepare("SELECT COUNT(1) FROM QueryTextHistory;"))
                    {
                        if (statement.Step())
                            return (int)Math.Min(int.MaxValue, statement.ColumnInt64(0));
                    }
                }
            }
            catch (Exception ex) { error = ex.Message; }
            return 0;
        }

        /// <summary>
        /// One row per GROUP — the newest text of each group — together with how many
        /// versions that group holds and when it first appeared. This is the history panel's
        /// list: a tab that was edited a hundred times shows once.
        /// </summary>
        public static List<QueryTextHistoryGroup> SearchGroups(QueryTextHistoryFilter filter, int limit, out string error)
        {
            // The filter picks which groups appear and which row represents each one. Latest is
            // the newest row that matches the filter, not necessarily the group's newest overall.
            var results = new List<QueryTextHistoryGroup>();
            error = null;
            if (!EnsureInitialized(out error)) return results;

            try
            {
                var parameters = new List<object>();
                // The WHERE is applied only inside the derived table g. The version count and
                // first-seen subqueries therefore count every row of a listed group, matching or
                // not.
                string where = BuildWhere(filter, parameters);
                // This listing allows up to 50000 groups, a higher cap than the per-version
                // queries.
                int rowLimit = Math.Max(1, Math.Min(50000, limit));

                lock (SyncRoot)
                {
                    using (var database = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                    using (var statement = database.Prepare(
                        @"SELECT h.Id, h.ContentHash, h.CapturedAt, h.LastSeenAt,
                                h.Title, h.FilePath, h.ServerName, h.DatabaseName, h.Source, h.QueryText,
                                h.CaptureCount, h.GroupKey,
                                (SELECT COUNT(1) FROM QueryTextHistory c WHERE c.GroupKey = h.GroupKey),
                                (SELECT MIN(c.CapturedAt) FROM QueryTextHistory c WHERE c.GroupKey = h.GroupKey)
                            FROM QueryTextHistory h
                            JOIN (SELECT GroupKey AS gk, MAX(LastSeenAt) AS lastSeen FROM QueryTextHistory" + where + @"
                                  GROUP BY GroupKey) g
                              ON g.gk = h.GroupKey AND g.lastSeen = h.LastSeenAt
                            WHERE h.Id = (SELECT MAX(c2.Id) FROM QueryTextHistory c2
                                          WHERE c2.GroupKey = h.GroupKey AND c2.LastSeenAt = h.LastSeenAt)
                            ORDER BY h.LastSeenAt DESC, h.Id DESC
                            LIMIT " + rowLimit.ToString(CultureInfo.InvariantCulture) + ";"))
                    {
                        // Only the derived table contains placeholders, so the parameter order is
                        // exactly as BuildWhere produced it.
                        statement.BindAll(parameters);
                        while (statement.Step())
                        {
                            // Columns 0–11 follow ReadEntry's layout; column 12 is the group's row
                            // count and column 13 is its earliest CapturedAt.
                            var entry = ReadEntry(statement, 0);
                            results.Add(new QueryTextHistoryGroup
                            {
                                GroupKey = entry.GroupKey,
                                Latest = entry,
                                Versions = (int)Math.Max(1, statement.ColumnInt64(12)),
                                FirstSeenAt = FromStorageTime(statement.ColumnText(13))
                            });
                        }
                    }
                }
                return results;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                FeatureDiagnostics.Report("QueryTextHistory", "Reading the grouped query history failed", ex);
                return results;
            }
        }

        /// <summary>The versions of one group, newest first.</summary>
        public static List<QueryTextHistoryEntry> SearchVersions(string groupKey, int limit, out string error)
        {
            // An empty key returns an empty list with no error and without opening the database.
            var results = new List<QueryTextHistoryEntry>();
            error = null;
            if (string.IsNullOrEmpty(groupKey)) return results;
            if (!EnsureInitialized(out error)) return results;
            try
            {
                // The clamp is the same 1..5000 as Search, and the value is inlined the same way.
                int rowLimit = Math.Max(1, Math.Min(5000, limit));
                lock (SyncRoot)
                {
                    using (var database = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                    using (var statement = database.Prepare(
                        @"SELECT Id, ContentHash, CapturedAt, LastSeenAt, Title,
                                FilePath, ServerName, DatabaseName, Source, QueryText, CaptureCount, GroupKey
                            FROM QueryTextHistory WHERE GroupKey = ?
                            ORDER BY LastSeenAt DESC, Id DESC
                            LIMIT " + rowLimit.ToString(CultureInfo.InvariantCulture) + ";"))
                    {
                        // The equality on GroupKey uses the IX_QueryTextHistory_Group index, whose
                        // LastSeenAt DESC order matches this sort.
                        statement.BindText(1, groupKey);
                        while (statement.Step()) results.Add(ReadEntry(statement, 0));
                    }
                }
                return results;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                FeatureDiagnostics.Report("QueryTextHistory", "Reading the versions of a query failed", ex);
                return results;
            }
        }

        /// <summary>
        /// Uses the same BuildWhere as SearchGroups, so the number matches how many groups that
        /// call would list before its limit. Returns 0 on error.
        /// </summary>
        public static int CountGroups(QueryTextHistoryFilter filter, out string error)
        {
            error = null;
            if (!EnsureInitialized(out error)) return 0;
            try
            {
                var parameters = new List<object>();
                string where = BuildWhere(filter, parameters);
                lock (SyncRoot)
                {
                    using (var database = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                    using (var statement = database.Prepare(
                        "SELECT COUNT(DISTINCT GroupKey) FROM QueryTextHistory" + where + ";"))
                    {
                        statement.BindAll(parameters);
                        if (statement.Step())
                            return (int)Math.Min(int.MaxValue, statement.ColumnInt64(0));
                    }
                }
            }
            catch (Exception ex) { error = ex.Message; }
            return 0;
        }

        /// <summary>Distinct servers/databases captured so far, for the history filter lists.</summary>
        public static void GetFacets(out List<string> servers, out List<string> databases, out string error)
        {
            // Both lists start empty and stay empty when initialization or reading fails; error
            // says which.
            servers = new List<string>();
            databases = new List<string>();
            error = null;
            if (!EnsureInitialized(out error)) return;
            try
            {
                lock (SyncRoot)
                {
                    using (var database = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                    {
                        // Empty names are excluded. The ORDER BY uses SQLite's default binary
                        // collation, so uppercase names sort before lowercase ones.
                        using (var statement = database.Prepare(
                            "SELECT DISTINCT ServerName FROM QueryTextHistory WHERE ServerName <> '' ORDER BY ServerName;"))
                            while (statement.Step()) servers.Add(statement.ColumnText(0) ?? string.Empty);
                        using (var statement = database.Prepare(
                            "SELECT DISTINCT DatabaseName FROM QueryTextHistory WHERE DatabaseName <> '' ORDER BY DatabaseName;"))
                            while (statement.Step()) databases.Add(statement.ColumnText(0) ?? string.Empty);
                    }
                }
            }
            catch (Exception ex) { error = ex.Message; }
        }

        /// <summary>
        /// Expects twelve consecutive columns starting at index in this order: Id, ContentHash,
        /// CapturedAt, LastSeenAt, Title, FilePath, ServerName, DatabaseName, Source, QueryText,
        /// CaptureCount, GroupKey. SearchGroups and SearchVersions both select them that way.
        /// </summary>
        private static QueryTextHistoryEntry ReadEntry(QueryHistorySqliteStore.SqliteStatement statement, int index)
        {
            return new QueryTextHistoryEntry
            {
                Id = statement.ColumnInt64(index),
                ContentHash = statement.ColumnText(index + 1) ?? string.Empty,
                CapturedAt = FromStorageTime(statement.ColumnText(index + 2)),
                LastSeenAt = FromStorageTime(statement.ColumnText(index + 3)),
                Title = statement.ColumnText(index + 4) ?? string.Empty,
                FilePath = statement.ColumnText(index + 5) ?? string.Empty,
                ServerName = statement.ColumnText(index + 6) ?? string.Empty,
                DatabaseName = statement.ColumnText(index + 7) ?? string.Empty,
                Source = statement.ColumnText(index + 8) ?? string.Empty,
                QueryText = statement.ColumnText(index + 9) ?? string.Empty,
                CaptureCount = (int)statement.ColumnInt64(index + 10),
                GroupKey = statement.ColumnText(index + 11) ?? string.Empty
            };
        }

        /// <summary>
        /// Appends parameters in clause order and returns either "" or a string starting with "
        /// WHERE ", so callers can concatenate it right after the table name.
        /// </summary>
        internal static string BuildWhere(QueryTextHistoryFilter filter, List<object> parameters)
        {
            var clauses = new List<string>();
            // The text words use the same five-column AND-of-ORs rule as Search.
            foreach (string word in (filter?.Text ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                clauses.Add("(QueryText LIKE ? OR Title LIKE ? OR FilePath LIKE ? OR ServerName LIKE ? OR DatabaseName LIKE ?)");
                string like = "%" + word + "%";
                parameters.AddRange(new object[] { like, like, like, like, like });
            }
            // From is widened to the start of its day; because stored times are fixed-width text,
            // the >= comparison works as a time comparison.
            if (filter != null && filter.From.HasValue) { clauses.Add("LastSeenAt >= ?"); parameters.Add(ToStorageTime(filter.From.Value.Date)); }
            // To becomes 23:59:59 of its day, which makes the whole day inclusive. Stored times
            // carry no fractions, so nothing falls after that second.
            if (filter != null && filter.To.HasValue) { clauses.Add("LastSeenAt <= ?"); parameters.Add(ToStorageTime(filter.To.Value.Date.AddDays(1).AddSeconds(-1))); }
            // Server and database filters are exact equalities after trimming, matching the values
            // GetFacets offers.
            if (filter != null && !string.IsNullOrWhiteSpace(filter.Server)) { clauses.Add("ServerName = ?"); parameters.Add(filter.Server.Trim()); }
            if (filter != null && !string.IsNullOrWhiteSpace(filter.Database)) { clauses.Add("DatabaseName = ?"); parameters.Add(filter.Database.Trim()); }
            // "editor" matches any Source beginning with "editor:", and "SQL Prompt" matches
            // imported rows. Any other value, including null, adds no source clause.
            if (filter != null && string.Equals(filter.Source, "editor", StringComparison.OrdinalIgnoreCase))
                clauses.Add("Source LIKE 'editor:%'");
            else if (filter != null && string.Equals(filter.Source, "SQL Prompt", StringComparison.OrdinalIgnoreCase))
                clauses.Add("Source = 'SQL Prompt'");
            return clauses.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", clauses);
        }

        /// <summary>
        /// Produces the SHA-1 of the UTF-8 bytes as 40 lowercase hex characters; null hashes the
        /// same as an empty string. The value serves only as the text's identity within a group.
        /// </summary>
        internal static string ComputeHash(string text)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                    builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Local wall-clock time to the second with no zone. Two captures in the same second get
        /// equal strings, which is why queries break ties on Id.
        /// </summary>
        private static string ToStorageTime(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null or unreadable text gives default(DateTime) rather than throwing. Parsed values
        /// carry no DateTimeKind.
        /// </summary>
        private static DateTime FromStorageTime(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
                ? result
                : default(DateTime);
        }

        // ------------------------------------------------------------------
        // Import
        // ------------------------------------------------------------------
        /// <summary>
        /// Progress of a long history import, reported per table and every 32 source rows.
        /// </summary>
        public sealed class QueryTextImportProgress
        {
            /// <summary>
            /// Drives Percent. The QueryVersions path sets TablesTotal to 1 and reaches 100 only
            /// after commit.
            /// </summary>
            public int TablesDone;
            public int TablesTotal;
            /// <summary>
            /// Counts every stepped source row, including blank or short texts that are passed
            /// over, and sets the every-32-rows reporting rhythm.
            /// </summary>
            public int RowsScanned;
            /// <summary>
            /// Rows that created a new version in the history table.
            /// </summary>
            public int Imported;
            /// <summary>
            /// Rows that matched an existing group and hash and only bumped its count. Blank or
            /// too-short texts are not counted here.
            /// </summary>
            public int Skipped;

            /// <summary>Whole-import percentage, by tables done.</summary>
            public int Percent
            {
                // The multiply is done in 64 bits to avoid overflow, then divided as integers; for
                // example, 3 of 8 tables gives 37. A zero total reports 0.
                get { return TablesTotal == 0 ? 0 : Math.Min(100, (int)(TablesDone * 100L / TablesTotal)); }
            }

            /// <summary>The table being read right now, for the progress line.</summary>
            public string Table = string.Empty;
        }

        /// <summary>
        /// Imports a SQL Prompt QueryHistory database without progress or cancellation.
        /// </summary>
        public static bool ImportSqlPrompt(string path, out int imported, out int skipped, out string error)
        {
            // Convenience overload: null progress and CancellationToken.None skip reporting and
            // cancellation.
            return ImportSqlPrompt(path, null, System.Threading.CancellationToken.None,
                out imported, out skipped, out error);
        }

        /// <summary>
        /// Returns false with a message for a missing file, an unusable store, cancellation or any
        /// error. The counts reflect the rows processed up to the point where it stopped.
        /// </summary>
        public static bool ImportSqlPrompt(string path,
            IProgress<QueryTextImportProgress> progress,
            System.Threading.CancellationToken cancellationToken,
            out int imported, out int skipped, out string error)
        {
            imported = 0;
            skipped = 0;
            error = null;
            // The file check happens before initialization, so a bad path never opens the history
            // database.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                error = "The selected file does not exist.";
                return false;
            }
            if (!EnsureInitialized(out error)) return false;

            try
            {
                // The whole import runs under SyncRoot, so every other store call from this
                // process waits until the import finishes.
                lock (SyncRoot)
                {
                    // The source file is opened read-only, while the destination is the history
                    // database itself.
                    using (var source = QueryHistorySqliteStore.SqliteDatabase.OpenReadOnly(path))
                    using (var destination = QueryHistorySqliteStore.SqliteDatabase.Open(DatabasePath))
                    {
                        // A file recognized by HasSqlPromptSchema is read only through
                        // QueryVersions, and the generic table scan below is not used.
                        if (HasSqlPromptSchema(source))
                        {
                            // A known SQL Prompt schema is read by its columns instead of the
                            // generic table/column guessing below.
                            var state = new QueryTextImportProgress { TablesTotal = 1, Table = "QueryVersions" };
                            // All inserts share one transaction. Cancellation or any failure rolls
                            // everything back, so a partial import leaves no rows behind.
                            destination.Execute("BEGIN;");
                            try
                            {
                                ImportSqlPromptQueryVersions(source, destination, ref imported, ref skipped,
                                    state, progress, cancellationToken);
                                destination.Execute("COMMIT;");
                            }
                            catch
                            {
                                try { destination.Execute("ROLLBACK;"); } catch (Exception) { }
                                throw;
                            }
                            // The final counts are reported only after the commit has succeeded.
                            state.TablesDone = 1;
                            state.Imported = imported;
                            state.Skipped = skipped;
                            Report(progress, state);
                            return true;
                        }

                        // Generic path for files that are not recognized: every non-internal table
                        // is a candidate.
                        var tables = ListTables(source);
                        // Tables are narrowed by name; if no name looks like history, every table
                        // is scanned instead.
                        var interesting = tables.Where(LooksLikeHistoryTable).ToList();
                        if (interesting.Count == 0) interesting = tables;
                        // TablesTotal is fixed before the scan, so Percent rises by one table at a
                        // time.
                        var importState = new QueryTextImportProgress { TablesTotal = interesting.Count };

                        destination.Execute("BEGIN;");
                        try
                        {
                            foreach (string table in interesting)
                            {
                                // Cancellation is checked before each table as well as every 32
                                // rows inside ImportTable.
                                cancellationToken.ThrowIfCancellationRequested();
                                importState.Table = table;
                                Report(progress, importState);
                                ImportTable(source, destination, table, ref imported, ref skipped,
                                    importState, progress, cancellationToken);
                                // The counters are copied into the state only after each table, so
                                // the report that follows shows totals up to this table.
                                importState.TablesDone++;
                                importState.Imported = imported;
                                importState.Skipped = skipped;
                                Report(progress, importState);
                            }
                            destination.Execute("COMMIT;");
                        }
                        catch
                        {
                            try { destination.Execute("ROLLBACK;"); } catch (Exception) { }
                            throw;
                        }
                        // A last report after commit so listeners see the committed totals.
                        importState.Imported = imported;
                        importState.Skipped = skipped;
                        Report(progress, importState);
                    }
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                // Reached after the inner catch has already rolled back. Cancellation is not sent
                // to FeatureDiagnostics.
                error = "The import was cancelled.";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                FeatureDiagnostics.Report("QueryTextHistory", "Importing the SQL Prompt history failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Exceptions from a progress handler are swallowed so that UI code cannot abort the
        /// import. The same mutable state instance is passed each time, not a copy.
        /// </summary>
        private static void Report(IProgress<QueryTextImportProgress> progress, QueryTextImportProgress state)
        {
            try { if (progress != null) progress.Report(state); }
            catch (Exception) { }
        }

        /// <summary>
        /// A SQL Prompt query history file has a QueryVersions table, or two of its other
        /// known tables. Detection keeps unrelated files from being scanned as history.
        /// </summary>
        private static bool HasSqlPromptSchema(QueryHistorySqliteStore.SqliteDatabase database)
        {
            // QueryVersions scores 2 and each of the other two names scores 1. So QueryVersions
            // alone passes, Queries plus QueryVersionProperties passes, and either of those alone
            // does not.
            int score = 0;
            using (var statement = database.Prepare(
                "SELECT name FROM sqlite_master WHERE type = 'table' AND name IN ('Queries', 'QueryVersions', 'QueryVersionProperties');"))
            {
                while (statement.Step())
                {
                    string name = statement.ColumnText(0);
                    if (string.Equals(name, "QueryVersions", StringComparison.OrdinalIgnoreCase)) score += 2;
                    else if (!string.IsNullOrEmpty(name)) score++;
                }
            }
            // When the score passes without a QueryVersions table, the QueryVersions path still
            // runs, finds no text column, and imports nothing.
            return score >= 2;
        }

        /// <summary>
        /// The column NAMES of a table, or an empty set when they cannot be read.
        /// </summary>
        private static HashSet<string> ColumnsOf(QueryHistorySqliteStore.SqliteDatabase database, string table)
        {
            // The set is case-insensitive. The table name is concatenated unquoted, and callers
            // pass only fixed names.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // table_info returns no rows for a table that does not exist, so a missing table
                // yields an empty set; any exception does the same.
                using (var statement = database.Prepare("PRAGMA table_info(" + table + ");"))
                    while (statement.Step())
                    {
                        string name = statement.ColumnText(1);
                        if (!string.IsNullOrEmpty(name)) result.Add(name.Trim());
                    }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// The column of <c>QueryVersions</c> that links to the properties table: a known name
        /// first, otherwise any column carrying <c>PropertiesIdentity</c>, otherwise one
        /// carrying both <c>Properties</c> and <c>Identity</c>.
        /// </summary>
        private static string FindPropertiesLink(HashSet<string> versionColumns)
        {
            // Known spellings are tried in this order first, then any name containing
            // "PropertiesIdentity", then any containing both "Properties" and "Identity". A column
            // named "ItemPropertiesIdentityRef", for example, is found by the second pass.
            string exact = FirstPresent(versionColumns, "QueryVersionPropertiesIdentity",
                "QueryPropertiesIdentity", "PropertiesIdentity", "QueryVersionPropertiesId", "QueryPropertiesId");
            if (exact != null) return exact;
            foreach (string column in versionColumns)
                if (column.IndexOf("PropertiesIdentity", StringComparison.OrdinalIgnoreCase) >= 0)
                    return column;
            foreach (string column in versionColumns)
                if (column.IndexOf("Properties", StringComparison.OrdinalIgnoreCase) >= 0
                    && column.IndexOf("Identity", StringComparison.OrdinalIgnoreCase) >= 0)
                    return column;
            // Null means the properties table will not be joined.
            return null;
        }

        /// <summary>
        /// Returns the candidate's spelling rather than the stored one. That works in SQL because
        /// SQLite column names are case-insensitive, like the set itself.
        /// </summary>
        private static string FirstPresent(HashSet<string> columns, params string[] candidates)
        {
            foreach (string candidate in candidates)
                if (columns.Contains(candidate)) return candidate;
            return null;
        }

        /// <summary>
        /// Builds the SQL Prompt reader query from the columns the file actually has, or
        /// <c>null</c> when there is no text column to read. Optional columns fall back to
        /// empty literals; the text is never optional.
        /// </summary>
        internal static SqlPromptImportShape BuildSqlPromptImportShape(HashSet<string> versionColumns,
            HashSet<string> propertyColumns)
        {
            // The text column is the only required one; without it, no reader query is built.
            string contents = FirstPresent(versionColumns, "Contents", "QueryText", "Query", "Text");
            if (contents == null) return null;
            // A missing saved-time column leaves column 1 as '', which FromSavedStamp turns into
            // the current time.
            string saved = FirstPresent(versionColumns, "DateSaved", "LastSaved", "SavedAt", "Created");
            string link = FindPropertiesLink(versionColumns);
            // The join is made only when there is a link column, the properties table has
            // Identity, and at least one of Name, Path, Server or Database exists.
            bool hasProperties = link != null
                                 && propertyColumns.Contains("Identity")
                                 && (propertyColumns.Contains("Name") || propertyColumns.Contains("Path")
                                     || propertyColumns.Contains("Server") || propertyColumns.Contains("Database"));
            // Output columns are fixed as text, saved, name, path, server, database. For example,
            // Contents, DateSaved and a properties table with only Name and Path give "SELECT
            // v.Contents, v.DateSaved, COALESCE(p.Name, ''), COALESCE(p.Path, ''), '', '' …".
            string sql = "SELECT v." + contents + ", "
                + (saved == null ? "''" : "v." + saved) + ", "
                + (hasProperties && propertyColumns.Contains("Name") ? "COALESCE(p.Name, '')" : "''") + ", "
                + (hasProperties && propertyColumns.Contains("Path") ? "COALESCE(p.Path, '')" : "''") + ", "
                + (hasProperties && propertyColumns.Contains("Server") ? "COALESCE(p.Server, '')" : "''") + ", "
                + (hasProperties && propertyColumns.Contains("Database") ? "COALESCE(p.Database, '')" : "''") + " "
                + "FROM QueryVersions v"
                + (hasProperties ? " LEFT JOIN QueryVersionProperties p ON p.Identity = v." + link : string.Empty)
                + " WHERE v." + contents + " IS NOT NULL AND length(trim(v." + contents + ")) > 0"
                + (saved == null ? string.Empty : " ORDER BY v." + saved) + ";";
            // Only Sql is consumed by ImportSqlPromptQueryVersions.
            return new SqlPromptImportShape { ContentsColumn = contents, Sql = sql };
        }

        /// <summary>
        /// Pairs the chosen text column with the generated reader query.
        /// </summary>
        internal sealed class SqlPromptImportShape
        {
            public string ContentsColumn;
            /// <summary>
            /// A complete SELECT whose six output columns are read by position.
            /// </summary>
            public string Sql;
        }

        /// <summary>
        /// Reads QueryVersions through the generated query and feeds each text to
        /// InsertWithDatabase inside the caller's transaction; it reports progress but never
        /// commits.
        /// </summary>
        private static void ImportSqlPromptQueryVersions(
            QueryHistorySqliteStore.SqliteDatabase source,
            QueryHistorySqliteStore.SqliteDatabase destination,
            ref int imported,
            ref int skipped,
            QueryTextImportProgress state,
            IProgress<QueryTextImportProgress> progress,
            System.Threading.CancellationToken cancellationToken)
        {
            // Identify columns by NAME, not position.
            var shape = BuildSqlPromptImportShape(
                ColumnsOf(source, "QueryVersions"), ColumnsOf(source, "QueryVersionProperties"));
            // No text column means nothing can be imported. The state is still reported so the
            // caller's progress completes.
            if (shape == null)
            {
                // Nothing to capture on this schema: report the table as read.
                state.Imported = imported;
                state.Skipped = skipped;
                Report(progress, state);
                return;
            }

            // Announces the table before the first row is read.
            Report(progress, state);
            using (var statement = source.Prepare(shape.Sql))
            {
                while (statement.Step())
                {
                    // The mask is zero for rows 0, 32, 64 and so on, so cancellation and progress
                    // are checked on the first row and then every 32nd.
                    if ((state.RowsScanned & 31) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        state.Imported = imported;
                        state.Skipped = skipped;
                        Report(progress, state);
                    }
                    // Incremented before the blank check, so passed-over rows still count as
                    // scanned.
                    state.RowsScanned++;

                    string queryText = statement.ColumnText(0);
                    // A second guard behind the SQL's blank filter, so null text never reaches the
                    // hash.
                    if (string.IsNullOrWhiteSpace(queryText)) continue;
                    // The saved column is decoded by magnitude, because the file may store numeric
                    // stamps.
                    DateTime capturedAt = FromSavedStamp(statement.ColumnText(1));
                    // GroupKey is left empty, so InsertWithDatabase derives it from the imported
                    // title, path and connection.
                    var candidate = new QueryTextHistoryEntry
                    {
                        QueryText = queryText,
                        CapturedAt = capturedAt,
                        LastSeenAt = capturedAt,
                        Title = statement.ColumnText(2) ?? string.Empty,
                        FilePath = statement.ColumnText(3) ?? string.Empty,
                        ServerName = statement.ColumnText(4) ?? string.Empty,
                        DatabaseName = statement.ColumnText(5) ?? string.Empty,
                        Source = "SQL Prompt",
                        ContentHash = ComputeHash(queryText)
                    };
                    // Deduplication runs against existing history, so importing the same file
                    // again counts its rows as skipped and bumps their CaptureCount once more.
                    if (InsertWithDatabase(destination, candidate)) imported++;
                    else skipped++;
                }
            }

            state.Imported = imported;
            state.Skipped = skipped;
            Report(progress, state);
        }

        /// <summary>
        /// Reads a saved stamp as .NET ticks, Windows FILETIME, Unix milliseconds or Unix
        /// seconds, chosen by its magnitude. A missing or unreadable stamp gives the current time.
        /// </summary>
        internal static DateTime FromSavedStamp(string raw)
        {
            // Anything that is not a positive integer gives the current time, including date text
            // such as an ISO string.
            long stamp;
            if (!long.TryParse((raw ?? string.Empty).Trim(), out stamp) || stamp <= 0)
                return DateTime.Now;
            try
            {
                // Thresholds are checked from largest to smallest, so a value is read in the
                // largest unit it can plausibly be. For example, a 13-digit value is taken as
                // milliseconds and a 10-digit one as seconds.
                if (stamp >= 500000000000000000L)      // already .NET ticks (UTC)
                    return new DateTime(stamp, DateTimeKind.Utc).ToLocalTime();
                if (stamp >= 10000000000000000L)       // FILETIME (100-ns since 1601)
                    return DateTime.FromFileTimeUtc(stamp).ToLocalTime();
                if (stamp > 100000000000L)             // Unix milliseconds
                    return DateTimeOffset.FromUnixTimeMilliseconds(stamp).LocalDateTime;
                // Any exception from an out-of-range value is caught below and replaced by the
                // current time.
                return DateTimeOffset.FromUnixTimeSeconds(stamp).LocalDateTime;
            }
            catch (Exception) { return DateTime.Now; }
        }

        /// <summary>
        /// A case-insensitive substring test. "tab" also matches names such as "Tabs" or
        /// "DataTable".
        /// </summary>
        private static bool LooksLikeHistoryTable(string name)
        {
            string value = (name ?? string.Empty).ToLowerInvariant();
            return value.Contains("histor") || value.Contains("query") || value.Contains("tab")
                   || value.Contains("script") || value.Contains("snapshot");
        }

        /// <summary>
        /// SQLite's own sqlite_ tables are left out.
        /// </summary>
        private static List<string> ListTables(QueryHistorySqliteStore.SqliteDatabase database)
        {
            var names = new List<string>();
            using (var statement = database.Prepare(
                "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';"))
            {
                while (statement.Step())
                {
                    string name = statement.ColumnText(0);
                    if (!string.IsNullOrEmpty(name)) names.Add(name);
                }
            }
            return names;
        }

        private sealed class ColumnInfo
        {
            /// <summary>
            /// The column name exactly as the source table declares it.
            /// </summary>
            public string Name;
            /// <summary>
            /// The declared type text, which may be empty because SQLite allows columns without a
            /// type.
            /// </summary>
            public string Type;
        }

        /// <summary>
        /// Returns columns in declaration order, the same order SELECT * produces, which is why
        /// ImportTable can use these indexes directly.
        /// </summary>
        private static List<ColumnInfo> ReadColumns(QueryHistorySqliteStore.SqliteDatabase database, string table)
        {
            var columns = new List<ColumnInfo>();
            // Embedded double quotes are doubled, so any table name forms a valid quoted
            // identifier.
            string quoted = "\"" + table.Replace("\"", "\"\"") + "\"";
            using (var statement = database.Prepare("PRAGMA table_info(" + quoted + ");"))
            {
                while (statement.Step())
                {
                    columns.Add(new ColumnInfo
                    {
                        Name = statement.ColumnText(1) ?? string.Empty,
                        Type = statement.ColumnText(2) ?? string.Empty
                    });
                }
            }
            return columns;
        }

        /// <summary>
        /// Scans one arbitrary table, guessing each role's column from names and types, and inserts
        /// each usable row as a "SQL Prompt" capture.
        /// </summary>
        private static void ImportTable(
            QueryHistorySqliteStore.SqliteDatabase source,
            QueryHistorySqliteStore.SqliteDatabase destination,
            string table,
            ref int imported,
            ref int skipped,
            QueryTextImportProgress state,
            IProgress<QueryTextImportProgress> progress,
            System.Threading.CancellationToken cancellationToken)
        {
            var columns = ReadColumns(source, table);
            // A table with no readable columns is passed over silently.
            if (columns.Count == 0) return;

            // Without a text column, the table contributes nothing and is not counted as skipped.
            int textIndex = FindTextColumn(columns);
            if (textIndex < 0) return;
            // FindColumn picks the first column in table order whose name contains any hint, so
            // the same column can fill several roles. For example, with Id, TabName, CreatedTime,
            // the time role gets index 2 and the title role index 1.
            int timeIndex = FindColumn(columns, "time", "date", "created", "modified", "stamp");
            int titleIndex = FindColumn(columns, "title", "name", "tab", "caption");
            int serverIndex = FindColumn(columns, "server", "instance", "datasource", "data_source");
            int databaseIndex = FindColumn(columns, "database", "catalog", "dbname", "db_name");
            int pathIndex = FindColumn(columns, "path", "file");

            string quoted = "\"" + table.Replace("\"", "\"\"") + "\"";
            // SELECT * returns columns in the order ReadColumns listed them, so the indexes above
            // stay valid.
            using (var statement = source.Prepare("SELECT * FROM " + quoted + ";"))
            {
                while (statement.Step())
                {
                    // Same every-32-rows cancellation and progress rhythm as the QueryVersions
                    // path.
                    if ((state.RowsScanned & 31) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        state.Imported = imported;
                        state.Skipped = skipped;
                        Report(progress, state);
                    }
                    state.RowsScanned++;

                    string text = statement.ColumnText(textIndex);
                    // Texts shorter than 8 characters after trimming are passed over and not
                    // counted as skipped.
                    if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 8)
                        continue;

                    // The current time stands in when there is no time column or its value cannot
                    // be parsed.
                    DateTime captured = DateTime.Now;
                    if (timeIndex >= 0)
                    {
                        string raw = statement.ColumnText(timeIndex);
                        DateTime parsed;
                        // Invariant culture is tried before the current culture. FromSavedStamp's
                        // numeric decoding is not applied on this path.
                        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                            || DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
                        {
                            captured = parsed;
                        }
                    }

                    // These rows are also labelled "SQL Prompt", so the "SQL Prompt" source filter
                    // shows them as well.
                    var candidate = new QueryTextHistoryEntry
                    {
                        QueryText = text,
                        CapturedAt = captured,
                        LastSeenAt = captured,
                        Title = titleIndex < 0 ? string.Empty : statement.ColumnText(titleIndex) ?? string.Empty,
                        FilePath = pathIndex < 0 ? string.Empty : statement.ColumnText(pathIndex) ?? string.Empty,
                        ServerName = serverIndex < 0 ? string.Empty : statement.ColumnText(serverIndex) ?? string.Empty,
                        DatabaseName = databaseIndex < 0 ? string.Empty : statement.ColumnText(databaseIndex) ?? string.Empty,
                        Source = "SQL Prompt",
                        ContentHash = ComputeHash(text)
                    };

                    // Like the QueryVersions path, a repeat of existing text counts as skipped and
                    // bumps that row's CaptureCount.
                    if (InsertWithDatabase(destination, candidate)) imported++;
                    else skipped++;
                }
            }
        }

        /// <summary>
        /// Returns the first column whose name suggests query text; failing that, the first column
        /// with a textual or empty declared type; otherwise -1.
        /// </summary>
        private static int FindTextColumn(List<ColumnInfo> columns)
        {
            int best = -1;
            for (int index = 0; index < columns.Count; index++)
            {
                string name = columns[index].Name.ToLowerInvariant();
                // The first name match in table order wins. For example, Id INTEGER followed by
                // Body TEXT gives index 1.
                if (name.Contains("sql") || name.Contains("query") || name.Contains("script")
                    || name.Contains("text") || name.Contains("body") || name.Contains("content")
                    || name.Contains("statement"))
                {
                    best = index;
                    break;
                }
            }
            if (best >= 0) return best;

            for (int index = 0; index < columns.Count; index++)
            {
                string type = (columns[index].Type ?? string.Empty).ToUpperInvariant();
                // An empty declared type counts as text because such a column can hold strings.
                // For example, Id INTEGER, Data BLOB, Note VARCHAR gives index 2.
                if (type.Contains("CHAR") || type.Contains("TEXT") || type.Contains("CLOB") || type.Length == 0)
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// Column order decides the result, not hint order: the earliest column matching any hint
        /// wins.
        /// </summary>
        private static int FindColumn(List<ColumnInfo> columns, params string[] hints)
        {
            for (int index = 0; index < columns.Count; index++)
            {
                string name = columns[index].Name.ToLowerInvariant();
                foreach (string hint in hints)
                {
                    if (name.Contains(hint)) return index;
                }
            }
            return -1;
        }
    }
}
