/*
 * Gives each test an empty data folder of its own by pointing the process-wide AppPaths.Root at a
 * new temporary directory, and resets the root and deletes the directory on Dispose.
 */
using System;
using System.IO;
using Xunit;

namespace MSSQLTool.Tests
{
    /// <summary>Points AppPaths.Root at a new temporary folder for one test, and removes it after.</summary>
    internal sealed class DataFolder : IDisposable
    {
        public const string Name = "data folder";
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mssqltool-tests-" + Guid.NewGuid().ToString("N"));

        public DataFolder()
        {
            Directory.CreateDirectory(Path);
            AppPaths.Root = Path;
        }

        public void Dispose()
        {
            AppPaths.Root = null;
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Tests in this collection run one at a time, because they all read and write the single
    /// AppPaths.Root value.
    /// </summary>
    [CollectionDefinition(DataFolder.Name, DisableParallelization = true)]
    public class DataFolderCollection { }
}
