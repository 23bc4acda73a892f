/*
 * Tests the query text history store: a SQLite file of captured query versions grouped by a key,
 * covering repeat captures, group moves, filtered search, deletion, upgrades of older file
 * layouts, imports from other tools' SQLite files and the history window. Fresh creates a new
 * DataFolder and then calls ResetForDataFolderChange, so each test starts on an empty history in
 * its own folder. Insert, Versions and Titles wrap the store's out-error methods and fail the test
 * on any error. CreateDatabase writes raw SQL to build files in old or foreign layouts before the
 * store opens them. The collection attribute keeps these tests from running in parallel with
 * others that use the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Db = MSSQLTool.QueryHistorySqliteStore.SqliteDatabase;
using ImportState = MSSQLTool.QueryTextHistoryStore.QueryTextImportProgress;

namespace MSSQLTool.Tests
{
    [Collection(DataFolder.Name)]
    public class QueryTextHistoryTests
    {
        private static DataFolder Fresh()
        {
            var data = new DataFolder();
            QueryTextHistoryStore.ResetForDataFolderChange();
            return data;
        }

        /// <summary>
        /// Returns true when a new row was stored and false when the text already existed in the
        /// group and was only counted again. When at is omitted, CapturedAt and LastSeenAt are both
        /// the current time.
        /// </summary>
        private static bool Insert(string text, string title = "", string path = "", string server = "", string database = "",
            string source = "editor:save", DateTime? at = null, string key = null)
        {
            bool inserted; string error;
            Assert.True(QueryTextHistoryStore.TryInsert(new QueryTextHistoryEntry
            {
                QueryText = text, Title = title, FilePath = path, ServerName = server, DatabaseName = database,
                Source = source, CapturedAt = at ?? DateTime.Now, LastSeenAt = at ?? DateTime.Now, GroupKey = key
            }, out inserted, out error), error);
            return inserted;
        }

        /// <summary>
        /// Returns up to 100 versions of one group, newest first, as the expectations below rely
        /// on.
        /// </summary>
        private static List<QueryTextHistoryEntry> Versions(string key)
        {
            string error;
            var list = QueryTextHistoryStore.SearchVersions(key, 100, out error);
            Assert.Null(error);
            return list;
        }

        /// <summary>
        /// Also checks that CountGroups agrees with the number of groups returned. Titles are
        /// sorted so the result order does not matter.
        /// </summary>
        private static string[] Titles(QueryTextHistoryFilter filter)
        {
            string error;
            var groups = QueryTextHistoryStore.SearchGroups(filter, 100, out error);
            Assert.Null(error);
            Assert.Equal(groups.Count, QueryTextHistoryStore.CountGroups(filter, out error));
            return groups.Select(g => g.DisplayTitle).OrderBy(t => t).ToArray();
        }

        /// <summary>
        /// The store's initialization runs first, then the file is opened directly with the raw
        /// wrapper, and each string is executed as one statement.
        /// </summary>
        private static void CreateDatabase(string path, params string[] sql)
        {
            string error;
            Assert.True(QueryHistorySqliteStore.EnsureInitialized(out error), error);
            using (var db = Db.Open(path))
                foreach (string statement in sql) db.Execute(statement);
        }

        /// <summary>
        /// Trace: at 9:00 the first text is new; at 9:02 the same text arrives without server or
        /// database and is only counted, so CaptureCount becomes 2 and LastSeenAt moves to 9:02. At
        /// 9:04 a changed text becomes a second version of the same group.
        /// </summary>
        [Fact]
        public void CaptureCountsSameTextAndStoresChangedTextAsNewVersion()
        {
            using (Fresh())
            {
                // As the capture service does for a new tab: its token keys the group.
                string key = QueryTextHistoryStore.BuildGroupKey("SQLQuery1.sql", "", "S1", "Sales", "token1");
                Assert.True(Insert("select 1 from orders", "SQLQuery1.sql", server: "S1", database: "Sales", at: new DateTime(2024, 1, 1, 9, 0, 0), key: key));
                // Same text again, with less metadata: counted, nothing blanked.
                Assert.False(Insert("select 1 from orders", "SQLQuery1.sql", at: new DateTime(2024, 1, 1, 9, 2, 0), key: key));
                Assert.True(Insert("select 2 from orders", "SQLQuery1.sql", server: "S1", database: "Sales", at: new DateTime(2024, 1, 1, 9, 4, 0), key: key));

                var versions = Versions(key);
                Assert.Equal(new[] { "select 2 from orders", "select 1 from orders" }, versions.Select(v => v.QueryText));
                Assert.Equal(new[] { 1, 2 }, versions.Select(v => v.CaptureCount));
                // The repeat capture with empty server and database did not blank the stored
                // connection.
                Assert.Equal("S1 / Sales", versions[1].ConnectionText);
                Assert.Equal(new DateTime(2024, 1, 1, 9, 2, 0), versions[1].LastSeenAt);
                var group = QueryTextHistoryStore.SearchGroups(new QueryTextHistoryFilter(), 10, out string error).Single();
                Assert.Equal(2, group.Versions);
                Assert.Equal("select 2 from orders", group.Latest.QueryText);
            }
        }

        /// <summary>
        /// The unsaved tab's group holds "select a" and "select b", and the file's group already
        /// holds "select b". After the move only two versions remain, so the duplicate text was
        /// merged. Every row carries the file path, and the single group is no longer unsaved.
        /// </summary>
        [Fact]
        public void SavedTabMovesItsGroupToTheFile()
        {
            using (var data = Fresh())
            {
                string file = Path.Combine(data.Path, "report.sql");
                string temp = QueryTextHistoryStore.BuildGroupKey("SQLQuery2.sql", "", "", "", "token2");
                string target = QueryTextHistoryStore.BuildGroupKey("report.sql", file, "", "");
                Insert("select a from t1", "SQLQuery2.sql", key: temp);
                Insert("select b from t1", "SQLQuery2.sql", key: temp);
                Insert("select b from t1", "report.sql", file, key: target);

                string error;
                Assert.True(QueryTextHistoryStore.MoveGroup(temp, target, file, out error), error);

                Assert.Empty(Versions(temp));
                var moved = Versions(target);
                Assert.Equal(new[] { "select a from t1", "select b from t1" }, moved.Select(v => v.QueryText).OrderBy(t => t));
                Assert.All(moved, v => Assert.Equal(file, v.FilePath));
                Assert.False(QueryTextHistoryStore.SearchGroups(new QueryTextHistoryFilter(), 10, out error).Single().IsUnsaved);
            }
        }

        /// <summary>
        /// The text filter matches words separately: "select  customers" with a double space finds
        /// only C, because B lacks "select". From is inclusive of B at 23:30 after an 18:00 bound
        /// on that day. To still includes B at 23:30 against a 06:00 bound on the same day, so the
        /// upper bound covers the whole day. Source "editor" matches both "editor:" sources, while
        /// the full imported label matches only B.
        /// </summary>
        [Fact]
        public void SearchGroupsAppliesEveryFilterPart()
        {
            using (Fresh())
            {
                Insert("select * from orders", "A", server: "S1", database: "Sales", source: "editor:save", at: new DateTime(2024, 1, 10, 8, 0, 0));
                Insert("update customers set x = 1", "B", server: "S2", database: "Crm", source: "SQL Prompt", at: new DateTime(2024, 2, 20, 23, 30, 0));
                Insert("select name from customers", "C", server: "S1", database: "Crm", source: "editor:idle", at: new DateTime(2024, 3, 5, 12, 0, 0));

                Assert.Equal(new[] { "A", "B", "C" }, Titles(new QueryTextHistoryFilter()));
                Assert.Equal(new[] { "C" }, Titles(new QueryTextHistoryFilter { Text = "select  customers" }));
                Assert.Equal(new[] { "A", "C" }, Titles(new QueryTextHistoryFilter { Server = "S1" }));
                Assert.Equal(new[] { "B", "C" }, Titles(new QueryTextHistoryFilter { Database = "Crm" }));
                Assert.Equal(new[] { "B", "C" }, Titles(new QueryTextHistoryFilter { From = new DateTime(2024, 2, 20, 18, 0, 0) }));
                Assert.Equal(new[] { "A", "B" }, Titles(new QueryTextHistoryFilter { To = new DateTime(2024, 2, 20, 6, 0, 0) }));
                Assert.Equal(new[] { "A", "C" }, Titles(new QueryTextHistoryFilter { Source = "editor" }));
                Assert.Equal(new[] { "B" }, Titles(new QueryTextHistoryFilter { Source = "SQL Prompt" }));
                Assert.Equal(new[] { "C" }, Titles(new QueryTextHistoryFilter { Server = "S1", Database = "Crm", Text = "name" }));

                List<string> servers, databases;
                string error;
                // Facets are the distinct servers and databases, sorted.
                QueryTextHistoryStore.GetFacets(out servers, out databases, out error);
                Assert.Equal(new[] { "S1", "S2" }, servers);
                Assert.Equal(new[] { "Crm", "Sales" }, databases);
            }
        }

        /// <summary>
        /// Versions("tab:x")[0] is the newer "select 2", so deleting it leaves "select 1".
        /// DeleteGroup then removes the rest, and only the tab:y row is left to count.
        /// </summary>
        [Fact]
        public void DeleteRemovesAVersionAndDeleteGroupTheRest()
        {
            using (Fresh())
            {
                Insert("select 1 from t", key: "tab:x", at: new DateTime(2024, 1, 1));
                Insert("select 2 from t", key: "tab:x", at: new DateTime(2024, 1, 2));
                Insert("select 3 from t", key: "tab:y");
                string error;

                Assert.True(QueryTextHistoryStore.Delete(Versions("tab:x")[0].Id, out error), error);
                Assert.Equal(new[] { "select 1 from t" }, Versions("tab:x").Select(v => v.QueryText));
                Assert.True(QueryTextHistoryStore.DeleteGroup("tab:x", out error), error);
                Assert.Empty(Versions("tab:x"));
                Assert.Equal(1, QueryTextHistoryStore.Count(out error));
            }
        }

        /// <summary>
        /// The file has no GroupKey column and no schema version. The store regroups it when first
        /// opened: the two "select 1" rows whose titles differ only in case become one row with the
        /// later LastSeenAt. They are keyed by lower-case title, server and empty database, and
        /// user_version becomes 2.
        /// </summary>
        [Fact]
        public void OldSchemaIsRegroupedOnce()
        {
            using (Fresh())
            {
                // A file from before grouping: no GroupKey column, the same text captured twice.
                string h1 = QueryTextHistoryStore.ComputeHash("select 1"), h2 = QueryTextHistoryStore.ComputeHash("select 2");
                CreateDatabase(QueryTextHistoryStore.DatabasePath,
                    @"CREATE TABLE QueryTextHistory (Id INTEGER PRIMARY KEY AUTOINCREMENT, ContentHash TEXT NOT NULL,
                      CapturedAt TEXT NOT NULL, LastSeenAt TEXT NOT NULL, Title TEXT NOT NULL DEFAULT '', FilePath TEXT NOT NULL DEFAULT '',
                      ServerName TEXT NOT NULL DEFAULT '', DatabaseName TEXT NOT NULL DEFAULT '', Source TEXT NOT NULL DEFAULT 'MSSQLTool',
                      QueryText TEXT NOT NULL DEFAULT '', CaptureCount INTEGER NOT NULL DEFAULT 1);",
                    "INSERT INTO QueryTextHistory (ContentHash, CapturedAt, LastSeenAt, Title, ServerName, QueryText) VALUES ('" + h1 + "', '2024-01-01 10:00:00', '2024-01-01 10:00:00', 'Query1', 'S', 'select 1');",
                    "INSERT INTO QueryTextHistory (ContentHash, CapturedAt, LastSeenAt, Title, ServerName, QueryText) VALUES ('" + h1 + "', '2024-01-02 10:00:00', '2024-01-02 10:00:00', 'QUERY1', 'S', 'select 1');",
                    "INSERT INTO QueryTextHistory (ContentHash, CapturedAt, LastSeenAt, Title, ServerName, QueryText) VALUES ('" + h2 + "', '2024-01-03 10:00:00', '2024-01-03 10:00:00', 'Query1', 'S', 'select 2');");

                string error;
                Assert.Equal(2, QueryTextHistoryStore.Count(out error));
                var versions = Versions("tab:query1|s|");
                Assert.Equal(new[] { "select 2", "select 1" }, versions.Select(v => v.QueryText));
                Assert.Equal(new DateTime(2024, 1, 2, 10, 0, 0), versions[1].LastSeenAt);
                using (var db = Db.Open(QueryTextHistoryStore.DatabasePath))
                using (var version = db.Prepare("PRAGMA user_version;"))
                {
                    Assert.True(version.Step());
                    Assert.Equal("2", version.ColumnText(0));
                }
                // A later capture of the same text from that tab lands in the regrouped row.
                Assert.False(Insert("select 1", "Query1", server: "S"));
            }
        }

        /// <summary>
        /// Version 1 files already have GroupKey, but keys like "old:1" are rebuilt from the title,
        /// giving "tab:a||" and "tab:b||". A new text under title A is inserted, while a known text
        /// under B is only counted.
        /// </summary>
        [Fact]
        public void FileAtVersionOneWithKeysOfAnotherRuleIsRegrouped()
        {
            using (Fresh())
            {
                CreateDatabase(QueryTextHistoryStore.DatabasePath,
                    @"CREATE TABLE QueryTextHistory (Id INTEGER PRIMARY KEY AUTOINCREMENT, ContentHash TEXT NOT NULL,
                      CapturedAt TEXT NOT NULL, LastSeenAt TEXT NOT NULL, Title TEXT NOT NULL DEFAULT '', FilePath TEXT NOT NULL DEFAULT '',
                      ServerName TEXT NOT NULL DEFAULT '', DatabaseName TEXT NOT NULL DEFAULT '', Source TEXT NOT NULL DEFAULT 'MSSQLTool',
                      QueryText TEXT NOT NULL DEFAULT '', CaptureCount INTEGER NOT NULL DEFAULT 1, GroupKey TEXT NOT NULL DEFAULT '');",
                    "INSERT INTO QueryTextHistory (ContentHash, CapturedAt, LastSeenAt, Title, QueryText, GroupKey) VALUES ('" + QueryTextHistoryStore.ComputeHash("select 1") + "', '2024-01-01 10:00:00', '2024-01-01 10:00:00', 'A', 'select 1', 'old:1');",
                    "INSERT INTO QueryTextHistory (ContentHash, CapturedAt, LastSeenAt, Title, QueryText, GroupKey) VALUES ('" + QueryTextHistoryStore.ComputeHash("select 2") + "', '2024-01-02 10:00:00', '2024-01-02 10:00:00', 'B', 'select 2', 'old:2');",
                    "PRAGMA user_version = 1;");

                Assert.Equal(new[] { "select 1" }, Versions("tab:a||").Select(v => v.QueryText));
                Assert.Equal(new[] { "select 2" }, Versions("tab:b||").Select(v => v.QueryText));
                Assert.True(Insert("select 3", "A"));
                Assert.False(Insert("select 2", "B"));
            }
        }

        /// <summary>
        /// The import finds tables and columns by name. QueryVersions joins QueryVersionProperties
        /// through QueryVersionPropertiesIdentity for title, server and database. DateSaved holds a
        /// FILETIME value. The rows include a repeated text, a version whose properties row does
        /// not exist, a NULL save date and blank contents. The expected totals are 2 imported and 1
        /// skipped, with a final progress report of 100.
        /// </summary>
        [Fact]
        public void ImportReadsSqlPromptSchemaByColumnNames()
        {
            using (var data = Fresh())
            {
                string path = Path.Combine(data.Path, "prompt.db");
                var saved = new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc);
                CreateDatabase(path,
                    "CREATE TABLE QueryVersionProperties (Identity INTEGER PRIMARY KEY, Name TEXT, Path TEXT, Server TEXT, Database TEXT);",
                    "CREATE TABLE QueryVersions (Id INTEGER PRIMARY KEY, QueryVersionPropertiesIdentity INTEGER, DateSaved INTEGER, Contents TEXT);",
                    "INSERT INTO QueryVersionProperties VALUES (1, 'Orders.sql', NULL, 'S9', 'Shop');",
                    "INSERT INTO QueryVersions VALUES (1, 1, " + saved.ToFileTimeUtc() + ", 'select * from orders');",
                    "INSERT INTO QueryVersions VALUES (2, 1, " + saved.AddDays(1).ToFileTimeUtc() + ", 'select * from orders');",
                    "INSERT INTO QueryVersions VALUES (3, 7, NULL, 'select 42');",
                    "INSERT INTO QueryVersions VALUES (4, 1, NULL, '   ');");
                var reports = new List<int>();
                int imported, skipped;
                string error;

                Assert.True(QueryTextHistoryStore.ImportSqlPrompt(path, new Inline(s => reports.Add(s.Percent)),
                    CancellationToken.None, out imported, out skipped, out error), error);

                Assert.Equal(2, imported);
                Assert.Equal(1, skipped);
                Assert.Equal(100, reports.Last());
                var orders = QueryTextHistoryStore.SearchGroups(new QueryTextHistoryFilter { Server = "S9", Source = "SQL Prompt" }, 10, out error).Single();
                Assert.Equal("Orders.sql", orders.DisplayTitle);
                Assert.Equal("Shop", orders.Latest.DatabaseName);
                Assert.Equal(2, orders.Latest.CaptureCount);
                // The repeated text collapsed into one row with CaptureCount 2, and its LastSeenAt
                // is the later save converted to local time.
                Assert.Equal(saved.AddDays(1).ToLocalTime(), orders.LastSeenAt);
            }
        }

        /// <summary>
        /// With no known tables, the scan picks the table and columns that look like query text,
        /// time, server and database. The settings table is ignored, and a batch separator alone
        /// ("go") is not imported. The created_at text is read as a local time, and the entry gets
        /// the import source label.
        /// </summary>
        [Fact]
        public void ImportScansAnUnknownSchemaGenerically()
        {
            using (var data = Fresh())
            {
                string path = Path.Combine(data.Path, "other.db");
                CreateDatabase(path,
                    "CREATE TABLE settings (k TEXT, v TEXT);",
                    "INSERT INTO settings VALUES ('theme', 'a long dark theme value');",
                    "CREATE TABLE script_history (id INTEGER, sql_text TEXT, created_at TEXT, server_name TEXT, db_name TEXT);",
                    "INSERT INTO script_history VALUES (1, 'select * from items', '2024-05-06 07:08:09', 'S5', 'Stock');",
                    "INSERT INTO script_history VALUES (2, 'go', '2024-05-06 07:08:10', 'S5', 'Stock');");
                int imported, skipped;
                string error;

                Assert.True(QueryTextHistoryStore.ImportSqlPrompt(path, out imported, out skipped, out error), error);

                Assert.Equal(1, imported);
                var entry = QueryTextHistoryStore.Search("items", 10, out error).Single();
                Assert.Equal("S5 / Stock", entry.ConnectionText);
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), entry.CapturedAt);
                Assert.Equal("SQL Prompt", entry.Source);
                Assert.Equal(1, QueryTextHistoryStore.Count(out error));
            }
        }

        /// <summary>
        /// Cancellation is requested from the first progress report that shows imported rows. The
        /// call returns false with the cancellation message and a positive imported count, yet the
        /// history still holds only the earlier row, so the written rows were rolled back.
        /// </summary>
        [Fact]
        public void CancelledOrFailedImportLeavesHistoryAsItWas()
        {
            using (var data = Fresh())
            {
                Insert("select kept from t", key: "tab:kept");
                string path = Path.Combine(data.Path, "prompt.db");
                CreateDatabase(path, "CREATE TABLE QueryVersions (Id INTEGER PRIMARY KEY, Contents TEXT);",
                    "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 100) INSERT INTO QueryVersions SELECT i, 'select ' || i || ' from numbers' FROM n;");
                var cancellation = new CancellationTokenSource();
                int imported, skipped;
                string error;

                // Cancelled once rows were written into the open transaction.
                Assert.False(QueryTextHistoryStore.ImportSqlPrompt(path, new Inline(s => { if (s.Imported > 0) cancellation.Cancel(); }),
                    cancellation.Token, out imported, out skipped, out error));
                Assert.Equal("The import was cancelled.", error);
                Assert.True(imported > 0);
                Assert.Equal(1, QueryTextHistoryStore.Count(out error));

                // A file that is not a database fails with SQLite's error.
                string text = Path.Combine(data.Path, "notes.db");
                // 4096 bytes of text are not a valid SQLite header, so opening the file fails and
                // the message comes from SQLite.
                File.WriteAllText(text, new string('x', 4096));
                Assert.False(QueryTextHistoryStore.ImportSqlPrompt(text, out imported, out skipped, out error));
                Assert.Contains("not a database", error);
                Assert.Equal(1, QueryTextHistoryStore.Count(out error));
            }
        }

        /// <summary>
        /// Key rules: a tab token wins and is trimmed and lower-cased. A temporary query path gives
        /// "temp:" plus the lower-cased path, "|" and the lower-cased name without extension. Any
        /// other path gives "file:" plus the lower-cased path. Otherwise the key joins trimmed,
        /// lower-cased title, server and database, and a null title becomes "sql".
        /// </summary>
        [Fact]
        public void BuildGroupKeyFollowsTabTempFileAndTitle()
        {
            string temp = Path.Combine(Path.GetTempPath(), "SQLQuery3.sql");
            string file = Path.GetFullPath(Path.Combine("Queries", "A.sql"));
            Assert.Equal("tab:tab7", QueryTextHistoryStore.BuildGroupKey("x", file, "s", "d", " Tab7 "));
            Assert.Equal("temp:" + temp.ToLowerInvariant() + "|sqlquery3", QueryTextHistoryStore.BuildGroupKey("", temp, "s", "d"));
            Assert.Equal("file:" + file.ToLowerInvariant(), QueryTextHistoryStore.BuildGroupKey("Other", file, "s", "d"));
            Assert.Equal("tab:query1|s|d", QueryTextHistoryStore.BuildGroupKey(" Query1 ", "", " S ", "D"));
            Assert.Equal("tab:sql||", QueryTextHistoryStore.BuildGroupKey(null, null, null, null));
        }

        /// <summary>
        /// Only names like SQLQuery*.sql or ~vs*.sql directly inside the temp folder count. A
        /// subfolder, a bare file name or null is rejected.
        /// </summary>
        [Fact]
        public void IsTemporaryQueryPathMatchesOnlyQueryFilesInTheTempFolder()
        {
            string tempFolder = Path.GetTempPath();
            Assert.True(QueryTextHistoryStore.IsTemporaryQueryPath(Path.Combine(tempFolder, "SQLQuery1.sql")));
            Assert.True(QueryTextHistoryStore.IsTemporaryQueryPath(Path.Combine(tempFolder, "~vs1A2B.sql")));
            Assert.False(QueryTextHistoryStore.IsTemporaryQueryPath(Path.Combine(tempFolder, "report.sql")));
            Assert.False(QueryTextHistoryStore.IsTemporaryQueryPath(Path.Combine(tempFolder, "sub", "SQLQuery1.sql")));
            Assert.False(QueryTextHistoryStore.IsTemporaryQueryPath("SQLQuery1.sql"));
            Assert.False(QueryTextHistoryStore.IsTemporaryQueryPath(null));
        }

        /// <summary>
        /// The unit is chosen by size: Unix seconds, Unix milliseconds, FILETIME and .NET ticks for
        /// the same instant all give the same local time. Zero, negative, non-numeric or null
        /// stamps fall back to the current time, checked within a minute either side.
        /// </summary>
        [Fact]
        public void FromSavedStampReadsEachUnitByMagnitude()
        {
            var instant = new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc);
            foreach (long stamp in new[] { 1700000000L, 1700000000000L, instant.ToFileTimeUtc(), instant.Ticks })
                Assert.Equal(instant.ToLocalTime(), QueryTextHistoryStore.FromSavedStamp(stamp.ToString()));
            foreach (string unreadable in new[] { "0", "-5", "soon", null })
                Assert.InRange(QueryTextHistoryStore.FromSavedStamp(unreadable), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        /// <summary>
        /// CreateControl must run before Search so the list views have handles. The filter word
        /// "orders" leaves only the Orders group, whose two versions are listed and whose newest
        /// text fills the text box.
        /// </summary>
        [Fact]
        public void HistoryWindowListsGroupsAndShowsTheNewestVersion()
        {
            using (Fresh())
            using (var control = new QueryTextHistoryControl())
            {
                Insert("select 1 from orders", "Orders", key: "tab:o", at: new DateTime(2024, 1, 1));
                Insert("select 2 from orders", "Orders", key: "tab:o", at: new DateTime(2024, 1, 2));
                Insert("select 1 from stock", "Stock", key: "tab:s", at: new DateTime(2024, 1, 3));

                control.CreateControl();
                control.words.Text = "orders";
                control.Search();

                Assert.Equal("Orders", control.groups.Items.Cast<System.Windows.Forms.ListViewItem>().Single().Text);
                Assert.Equal(2, control.versions.Items.Count);
                Assert.Equal("select 2 from orders", control.text.Text);
            }
        }

        /// <summary>Reports on the importing thread, so the test sees each report as it happens.</summary>
        private sealed class Inline : IProgress<ImportState>
        {
            /// <summary>
            /// Invokes the callback synchronously, unlike Progress&lt;T&gt;, which posts to a
            /// captured context; the cancellation test relies on this to cancel while the import is
            /// still running.
            /// </summary>
            private readonly Action<ImportState> report;
            public Inline(Action<ImportState> report) { this.report = report; }
            public void Report(ImportState value) { report(value); }
        }
    }
}
