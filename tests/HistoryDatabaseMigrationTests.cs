using System.IO;
using Xunit;

namespace MSSQLTool.Tests
{
    [Collection(DataFolder.Name)]
    public class HistoryDatabaseMigrationTests
    {
        [Fact]
        public void OldFileNamesMoveInOrderOnce()
        {
            using (var data = new DataFolder())
            {
                Directory.CreateDirectory(AppPaths.QueryHistoryFolder);
                string folder = AppPaths.QueryHistoryFolder;
                File.WriteAllText(Path.Combine(folder, "query-history.db"), "executions");
                File.WriteAllText(Path.Combine(folder, "query-text-history.db"), "texts");

                HistoryDatabaseMigration.EnsureMigrated();

                Assert.Equal("executions", File.ReadAllText(Path.Combine(folder, "execution-history.db")));
                Assert.Equal("texts", File.ReadAllText(Path.Combine(folder, "query-history.db")));
                Assert.False(File.Exists(Path.Combine(folder, "query-text-history.db")));
            }
        }
    }
}
