using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using SQLitePCL;

namespace MSSQLTool
{
    /// <summary>
    /// The thin SQLite layer under the history stores, over SQLitePCLRaw's raw API. Every failure
    /// throws, so the callers' transactions roll back.
    /// </summary>
    internal static class QueryHistorySqliteStore
    {
        private static readonly object SyncRoot = new object();
        private static bool initialized;
        private static string initializationError;

        /// <summary>
        /// Brings the native library up once per process: the e_sqlite3 build shipped under
        /// runtimes\win-*\native for the process architecture, otherwise the system's sqlite3.
        /// A failure is cached and returned on every later call.
        /// </summary>
        public static bool EnsureInitialized(out string error)
        {
            lock (SyncRoot)
            {
                if (!initialized)
                {
                    initialized = true;
                    try
                    {
                        UseBundledLibrary();
                    }
                    catch (Exception bundled)
                    {
                        MSSQLToolPackage._logger?.Debug(bundled, "The bundled e_sqlite3 library could not be loaded; trying the system sqlite3.");
                        try
                        {
                            raw.SetProvider(new SQLite3Provider_sqlite3());
                            raw.sqlite3_libversion_number();
                        }
                        catch (Exception system)
                        {
                            initializationError = "SQLite could not be loaded: " + system.Message;
                            FeatureDiagnostics.Report("QueryTextHistory", "The SQLite library could not be loaded", system);
                        }
                    }
                }
                error = initializationError;
                return error == null;
            }
        }

        private static void UseBundledLibrary()
        {
            // .NET Framework does not probe the runtimes folder, so the native file is loaded by
            // its full path first; the provider's DllImport then finds the loaded module by name.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                string folder = Path.GetDirectoryName(typeof(QueryHistorySqliteStore).Assembly.Location) ?? string.Empty;
                string rid = "win-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
                string path = Path.Combine(folder, "runtimes", rid, "native", "e_sqlite3.dll");
                if (File.Exists(path)) LoadLibraryW(path);
            }
            raw.SetProvider(new SQLite3Provider_e_sqlite3());
            raw.sqlite3_libversion_number();
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);

        private static Exception Failure(sqlite3 db, int code)
        {
            string message = db == null ? string.Empty : raw.sqlite3_errmsg(db).utf8_to_string();
            return new InvalidOperationException("SQLite error " + code.ToString(CultureInfo.InvariantCulture) + ": " + message);
        }

        /// <summary>One open connection; disposing closes it.</summary>
        internal sealed class SqliteDatabase : IDisposable
        {
            private readonly sqlite3 db;

            private SqliteDatabase(sqlite3 db)
            {
                this.db = db;
            }

            /// <summary>Opens the file read-write, creating it and its folder when missing.</summary>
            public static SqliteDatabase Open(string path)
            {
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                return OpenWith(path, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE);
            }

            /// <summary>Opens an existing file without writing to it (another tool's history).</summary>
            public static SqliteDatabase OpenReadOnly(string path)
            {
                return OpenWith(path, raw.SQLITE_OPEN_READONLY);
            }

            private static SqliteDatabase OpenWith(string path, int flags)
            {
                sqlite3 db;
                int rc = raw.sqlite3_open_v2(path, out db, flags, null);
                if (rc != raw.SQLITE_OK)
                {
                    Exception failure = Failure(db, rc);
                    db?.Dispose();
                    throw failure;
                }
                // Another SSMS instance may hold the write lock for a moment.
                raw.sqlite3_busy_timeout(db, 5000);
                return new SqliteDatabase(db);
            }

            /// <summary>Runs one or more statements that return no rows.</summary>
            public void Execute(string sql)
            {
                string message;
                int rc = raw.sqlite3_exec(db, sql, null, null, out message);
                if (rc != raw.SQLITE_OK)
                    throw new InvalidOperationException("SQLite error " + rc.ToString(CultureInfo.InvariantCulture) + ": " + message);
            }

            /// <summary>Compiles one statement with <c>?</c> parameters.</summary>
            public SqliteStatement Prepare(string sql)
            {
                sqlite3_stmt statement;
                int rc = raw.sqlite3_prepare_v2(db, sql, out statement);
                if (rc != raw.SQLITE_OK)
                {
                    statement?.Dispose();
                    throw Failure(db, rc);
                }
                return new SqliteStatement(db, statement);
            }

            public void Dispose()
            {
                db.Dispose();
            }
        }

        /// <summary>A prepared statement: parameters are 1-based, columns 0-based.</summary>
        internal sealed class SqliteStatement : IDisposable
        {
            private readonly sqlite3 db;
            private readonly sqlite3_stmt statement;

            internal SqliteStatement(sqlite3 db, sqlite3_stmt statement)
            {
                this.db = db;
                this.statement = statement;
            }

            public void BindText(int index, string value)
            {
                Check(value == null ? raw.sqlite3_bind_null(statement, index) : raw.sqlite3_bind_text(statement, index, value));
            }

            public void BindInt64(int index, long value)
            {
                Check(raw.sqlite3_bind_int64(statement, index, value));
            }

            /// <summary>Binds the values as text in order, from parameter 1.</summary>
            public void BindAll(IEnumerable<object> values)
            {
                int index = 1;
                foreach (object value in values)
                    BindText(index++, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            /// <summary>True while a row is available; false when the statement is done.</summary>
            public bool Step()
            {
                int rc = raw.sqlite3_step(statement);
                if (rc == raw.SQLITE_ROW) return true;
                if (rc == raw.SQLITE_DONE) return false;
                throw Failure(db, rc);
            }

            /// <summary>Runs the statement to its end and resets it, so it can be bound and run again.</summary>
            public void StepToCompletion()
            {
                while (Step())
                {
                }
                raw.sqlite3_reset(statement);
            }

            /// <summary>The column as text (integers included), or null for NULL.</summary>
            public string ColumnText(int column)
            {
                if (raw.sqlite3_column_type(statement, column) == raw.SQLITE_NULL) return null;
                return raw.sqlite3_column_text(statement, column).utf8_to_string();
            }

            public long ColumnInt64(int column)
            {
                return raw.sqlite3_column_int64(statement, column);
            }

            private void Check(int rc)
            {
                if (rc != raw.SQLITE_OK) throw Failure(db, rc);
            }

            public void Dispose()
            {
                statement.Dispose();
            }
        }
    }
}
