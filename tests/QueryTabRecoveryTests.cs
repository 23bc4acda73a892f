/*
 * Tests that query tab sessions are stored in a protected form with a backup of the previous
 * write, and that leftover temporary query files are moved into a recovery folder. Each test runs
 * inside a DataFolder that is disposed at the end. Membership in the DataFolder collection makes
 * xUnit run these tests one at a time with the other tests that share that folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MSSQLTool.Tests
{
    [Collection(DataFolder.Name)]
    public class QueryTabRecoveryTests
    {
        /// <summary>
        /// The session file must not contain the plain query text. A second write keeps the earlier
        /// session as path + ".bak", and a file that is not in the protected format reads back as
        /// null.
        /// </summary>
        [Fact]
        public void SessionIsWrittenProtectedAndReplacedWithABackup()
        {
            using (var data = new DataFolder())
            {
                string path = Path.Combine(AppPaths.QueryTabsFolder, "a.session");
                var first = new QueryTabSessionService.Session { Version = 1, Tabs = { new QueryTabSessionService.Tab { Title = "SQLQuery1.sql", Text = "SELECT 1", Connection = "srv\\db" } } };
                QueryTabSessionService.WriteSession(path, first);
                Assert.DoesNotContain("SELECT 1", File.ReadAllText(path));

                first.Tabs[0].Text = "SELECT 2";
                QueryTabSessionService.WriteSession(path, first);

                Assert.Equal("SELECT 2", QueryTabSessionService.ReadSession(path).Tabs.Single().Text);
                Assert.Equal("SELECT 1", QueryTabSessionService.ReadSession(path + ".bak").Tabs.Single().Text);
                File.WriteAllText(path, "not protected");
                Assert.Null(QueryTabSessionService.ReadSession(path));
            }
        }

        /// <summary>
        /// This uses the real system temp folder. Only the SQLQuery-style file is moved, to
        /// RecoveredQueries under the data folder with a suffix after "SQLQuery1_", and the count
        /// of moved files is returned; Other.sql stays in place.
        /// </summary>
        [Fact]
        public void StaleTempQueryFilesMoveToRecoveredQueries()
        {
            using (var data = new DataFolder())
            {
                string temp = Path.GetTempPath();
                File.WriteAllText(Path.Combine(temp, "SQLQuery1.sql"), "SELECT 1");
                File.WriteAllText(Path.Combine(temp, "Other.sql"), "SELECT 2");

                Assert.Equal(1, RecoveredTempFileService.TryMoveStaleTempFiles());

                string moved = Directory.GetFiles(Path.Combine(data.Path, "RecoveredQueries")).Single();
                Assert.StartsWith("SQLQuery1_", Path.GetFileName(moved));
                Assert.Equal("SELECT 1", File.ReadAllText(moved));
                Assert.True(File.Exists(Path.Combine(temp, "Other.sql")));
            }
        }
    }
}
