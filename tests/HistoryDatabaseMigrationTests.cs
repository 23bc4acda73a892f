/*
 * Checks the one-time renaming of history database files in the query history folder. The old
 * query-history.db becomes execution-history.db, and query-text-history.db becomes
 * query-history.db. A store that already uses the current names is not disturbed, and any existing
 * target blocks the moves. Each test resets the private run-once flag by reflection before calling
 * EnsureMigrated.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace MSSQLTool.Tests
{
    [Collection(DataFolder.Name)]
    public class HistoryDatabaseMigrationTests
    {
        // The migration runs once per process; each test starts it afresh.
        private static void Rearm()
        {
            // Without clearing completed, EnsureMigrated would do nothing after the first test in
            // the process.
            typeof(HistoryDatabaseMigration).GetField("completed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        [Fact]
        public void OldFileNamesMoveInOrderOnce()
        {
            using (var data = new DataFolder())
            {
                Directory.CreateDirectory(AppPaths.QueryHistoryFolder);
                string folder = AppPaths.QueryHistoryFolder;
                // Under the old naming, query-history.db held executions and query-text-history.db
                // held query texts.
                File.WriteAllText(Path.Combine(folder, "query-history.db"), "executions");
                File.WriteAllText(Path.Combine(folder, "query-text-history.db"), "texts");

                Rearm();
                HistoryDatabaseMigration.EnsureMigrated();

                // The executions file is moved out first, which frees the query-history.db name
                // for the texts file.
                Assert.Equal("executions", File.ReadAllText(Path.Combine(folder, "execution-history.db")));
                Assert.Equal("texts", File.ReadAllText(Path.Combine(folder, "query-history.db")));
                Assert.False(File.Exists(Path.Combine(folder, "query-text-history.db")));
            }
        }

        [Fact]
        public void AStartAfterACaptureKeepsTheHistory()
        {
            using (var data = new DataFolder())
            {
                // Reset so the store opens its database under the new temporary root.
                QueryTextHistoryStore.ResetForDataFolderChange();
                bool inserted;
                string error;
                // The insert creates query-history.db under the current naming, holding texts.
                Assert.True(QueryTextHistoryStore.TryInsert(new QueryTextHistoryEntry { QueryText = "select 1", GroupKey = "tab:a" }, out inserted, out error), error);

                Rearm();
                HistoryDatabaseMigration.EnsureMigrated();
                QueryTextHistoryStore.ResetForDataFolderChange();

                // The migration did not mistake the current texts file for old executions: the
                // entry is still there, and no execution-history.db was made.
                Assert.Equal(1, QueryTextHistoryStore.Count(out error));
                Assert.False(File.Exists(Path.Combine(AppPaths.QueryHistoryFolder, "execution-history.db")));
            }
        }

        [Fact]
        public void ExistingTargetsAreLeftAlone()
        {
            using (var data = new DataFolder())
            {
                Directory.CreateDirectory(AppPaths.QueryHistoryFolder);
                string folder = AppPaths.QueryHistoryFolder;
                File.WriteAllText(Path.Combine(folder, "query-history.db"), "current texts");
                File.WriteAllText(Path.Combine(folder, "execution-history.db"), "executions");
                File.WriteAllText(Path.Combine(folder, "query-text-history.db"), "old texts");

                Rearm();
                HistoryDatabaseMigration.EnsureMigrated();

                // Because execution-history.db already exists, none of the three files is renamed
                // or overwritten.
                Assert.Equal("current texts", File.ReadAllText(Path.Combine(folder, "query-history.db")));
                Assert.Equal("executions", File.ReadAllText(Path.Combine(folder, "execution-history.db")));
                Assert.Equal("old texts", File.ReadAllText(Path.Combine(folder, "query-text-history.db")));
            }
        }
    }
}
