/*
 * Keeps one catalog snapshot per connection key, loaded from the server's catalog views by a
 * single multi-result batch, and hands it to completion callers. GetAsync returns a current
 * snapshot at once; otherwise it starts one shared LoadAsync for the entry and waits up to the
 * caller's timeout, falling back to the stale snapshot. SchemaChanged marks an entry stale and
 * records what changed. The next load then queries only the changed objects and merges them into
 * the previous snapshot through MergeTargeted, unless a full reload was asked for. Entry fields
 * are touched only under Sync, while the server query runs outside it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using static MSSQLTool.ScriptFactoryAccess;

namespace MSSQLTool.Completion
{
    /// <summary>
    /// The catalog of the active connection's database (objects, columns, routine parameters,
    /// databases, linked servers, compatibility level), one snapshot per connection. A cached
    /// snapshot is handed out at once; a fresh one is loaded on first use and after a batch changed
    /// the schema, and callers wait for it no longer than their timeout.
    /// </summary>
    internal static class SqlMetadataCache
    {
        /// <summary>
        /// Used for both full and targeted loads of the whole catalog batch.
        /// </summary>
        private const int CommandTimeoutSeconds = 30;
        /// <summary>
        /// Guards Entries and every Entry field; Invalidated and SnapshotPublished are raised after
        /// it is released.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Keyed by KeyOf and case-insensitive, so keys differing only in letter case share an
        /// entry; nothing here ever removes an entry.
        /// </summary>
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised when a schema change made cached snapshots stale.</summary>
        public static event Action Invalidated;

        /// <summary>Raised with each snapshot that a load has just published.</summary>
        public static event Action<MetadataSnapshot> SnapshotPublished;

        /// <summary>
        /// Object rows, then column rows, parameter rows, database names, linked server names and
        /// the compatibility level. {0} is the object filter: empty for a full load, a list of
        /// OBJECT_ID(@pN) for a targeted one.
        /// </summary>
        private const string CatalogQuery = @"
SELECT o.object_id, s.name, o.name, o.type, CAST(ep.value AS nvarchar(4000))
FROM sys.objects AS o
JOIN sys.schemas AS s ON s.schema_id = o.schema_id
LEFT JOIN sys.extended_properties AS ep ON ep.class = 1 AND ep.major_id = o.object_id AND ep.minor_id = 0 AND ep.name = N'MS_Description'
WHERE o.is_ms_shipped = 0 AND o.type IN ('U','V','P','PC','X','FN','IF','TF','FS','FT','SN','SO'){0}
ORDER BY s.name, o.name;
SELECT c.object_id, c.name, t.name, c.max_length, c.precision, c.scale, c.is_nullable, c.column_id, CAST(ep.value AS nvarchar(4000))
FROM sys.columns AS c
JOIN sys.objects AS o ON o.object_id = c.object_id
JOIN sys.types AS t ON t.user_type_id = c.user_type_id
LEFT JOIN sys.extended_properties AS ep ON ep.class = 1 AND ep.major_id = c.object_id AND ep.minor_id = c.column_id AND ep.name = N'MS_Description'
WHERE o.is_ms_shipped = 0 AND o.type IN ('U','V','IF','TF','FT'){0}
ORDER BY c.object_id, c.column_id;
SELECT p.object_id, p.name, t.name, p.max_length, p.precision, p.scale, p.is_output, p.has_default_value, p.parameter_id
FROM sys.parameters AS p
JOIN sys.objects AS o ON o.object_id = p.object_id
JOIN sys.types AS t ON t.user_type_id = p.user_type_id
WHERE o.is_ms_shipped = 0 AND p.parameter_id > 0{0}
ORDER BY p.object_id, p.parameter_id;
SELECT name FROM sys.databases ORDER BY name;
SELECT name FROM sys.servers WHERE is_linked = 1 ORDER BY name;
SELECT compatibility_level FROM sys.databases WHERE name = DB_NAME();";

        /// <summary>
        /// Snapshot is the last published result, Loading is the load in flight (null when none),
        /// and Stale means a schema change arrived after Snapshot was loaded.
        /// </summary>
        private sealed class Entry
        {
            public MetadataSnapshot Snapshot;
            public Task<MetadataSnapshot> Loading;
            public bool Stale;
            /// <summary>What schema changes asked for since the last load; null for a full load.</summary>
            public SchemaChangeSet Changes;
        }

        /// <summary>
        /// Includes the full connection string, so the same server and database reached with
        /// different options or credentials gets a separate entry.
        /// </summary>
        private static string KeyOf(ConnectionInfo connection)
        {
            return connection.ServerName + "|" + connection.Database + "|" + connection.FullConnectionString;
        }

        /// <summary>The snapshot in the cache, stale or not; no I/O.</summary>
        public static bool TryGetCached(ConnectionInfo connection, out MetadataSnapshot snapshot)
        {
            snapshot = null;
            if (connection == null) return false;
            lock (Sync)
            {
                Entry entry;
                // A stale snapshot is returned too; only GetAsync looks at Stale.
                if (Entries.TryGetValue(KeyOf(connection), out entry)) snapshot = entry.Snapshot;
            }
            return snapshot != null;
        }

        /// <summary>
        /// The cached snapshot when it is current; else waits up to timeout for a load (one per
        /// connection, shared by all callers) and returns its result, or the stale snapshot (null
        /// when there is none) when the load takes longer. The load goes on after a timeout.
        /// </summary>
        public static async Task<MetadataSnapshot> GetAsync(ConnectionInfo connection, CancellationToken cancellationToken, TimeSpan timeout)
        {
            if (connection == null) return null;
            Entry entry;
            Task<MetadataSnapshot> loading;
            lock (Sync)
            {
                string key = KeyOf(connection);
                if (!Entries.TryGetValue(key, out entry))
                {
                    entry = new Entry();
                    Entries[key] = entry;
                }
                // A new entry, or one whose snapshot is stale, falls through to a load.
                if (entry.Snapshot != null && !entry.Stale) return entry.Snapshot;
                // Only the first caller starts LoadAsync; later callers share that task until
                // LoadAsync clears Loading on success or in its catch block.
                if (entry.Loading == null) entry.Loading = LoadAsync(connection, entry);
                loading = entry.Loading;
            }

            // Cancellation completes the delay task, and the next line turns that into
            // OperationCanceledException; the load itself never sees the token.
            Task completed = await Task.WhenAny(loading, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // LoadAsync catches failures of the query, so a failed load still yields a snapshot:
            // the previous one, or an empty one carrying ErrorMessage.
            if (completed == loading) return await loading.ConfigureAwait(false);
            // Timed out: the stale snapshot, or null before any load has finished; the load keeps
            // running and publishes later.
            lock (Sync) return entry.Snapshot;
        }

        /// <summary>
        /// Called with each batch that runs on the connection. When the batch changed the schema,
        /// the connection's snapshot turns stale, so the next request reloads what changed (or
        /// everything, as SchemaChangeAnalyzer decides).
        /// </summary>
        public static void SchemaChanged(ConnectionInfo connection, string sql)
        {
            if (connection == null) return;
            // A batch that SchemaChangeAnalyzer finds changed nothing leaves the cache untouched.
            SchemaChangeSet changes = SchemaChangeAnalyzer.Analyze(sql);
            if (!changes.HasChanges) return;
            lock (Sync)
            {
                Entry entry;
                // Without a snapshot there is nothing to invalidate, and the first load is a full
                // one anyway.
                if (!Entries.TryGetValue(KeyOf(connection), out entry) || entry.Snapshot == null) return;
                // The first change after a load replaces Changes; later ones are merged in. If
                // Stale is set while Changes is null, a full reload is pending and stays so.
                if (!entry.Stale) entry.Changes = changes;
                else if (entry.Changes != null) Merge(entry.Changes, changes);
                // Set even while a load runs, since that load cleared Stale when it began; the
                // next GetAsync then loads again.
                entry.Stale = true;
            }
            MSSQLToolPackage._logger?.Info("Metadata is stale after a schema change: " + (changes.RequiresFullReload ? "full reload" : changes.Objects.Count + " object(s)"));
            // Raised outside the lock, so handlers that call back into the cache do not run while
            // Sync is held.
            Invalidated?.Invoke();
        }

        private static void Merge(SchemaChangeSet into, SchemaChangeSet changes)
        {
            // A full reload asked for by either set wins, and the object names are unioned.
            into.RequiresFullReload |= changes.RequiresFullReload;
            into.Objects.UnionWith(changes.Objects);
        }

        private static async Task<MetadataSnapshot> LoadAsync(ConnectionInfo connection, Entry entry)
        {
            // GetAsync calls this while holding Sync; yielding lets it store the task in Loading
            // and release the lock before this method reads the entry.
            await Task.Yield();
            MetadataSnapshot previous;
            SchemaChangeSet changes;
            lock (Sync)
            {
                previous = entry.Snapshot;
                // The pending changes are taken and Stale cleared before querying, so a schema
                // change arriving during the query marks the entry stale again instead of being
                // lost.
                changes = entry.Stale ? entry.Changes : null;
                entry.Stale = false;
                entry.Changes = null;
            }
            // Targeted needs a previous snapshot to merge into and a non-empty object list; e.g.
            // Changes holding dbo.Orders produces the filter " AND o.object_id IN
            // (OBJECT_ID(@p0))".
            bool targeted = previous != null && changes != null && !changes.RequiresFullReload && changes.Objects.Count > 0;
            MetadataSnapshot loaded;
            try
            {
                loaded = await QueryAsync(connection, targeted ? changes.Objects.ToList() : null).ConfigureAwait(false);
                if (targeted) loaded = MergeTargeted(previous, loaded, changes);
                // Revision is 1 for the first publication on an entry and the previous value plus
                // one after that.
                loaded.Revision = (previous?.Revision ?? 0) + 1;
                loaded.PublishedUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                MSSQLToolPackage._logger?.Warn("Metadata could not be loaded: " + ex.Message);
                // Clearing Loading lets the next GetAsync start a new attempt.
                lock (Sync)
                {
                    entry.Loading = null;
                    // The changes are kept for the next try.
                    if (previous != null) { entry.Stale = true; entry.Changes = changes; }
                }
                // The snapshot returned here is not stored, so the entry keeps its old snapshot or
                // stays without one.
                return previous ?? new MetadataSnapshot { Scope = connection.ServerName + "|" + connection.Database, ErrorMessage = ex.Message };
            }

            lock (Sync)
            {
                // Stale may already be true again if SchemaChanged ran during the load.
                entry.Snapshot = loaded;
                entry.Loading = null;
            }
            MSSQLToolPackage._logger?.Info("Metadata loaded: " + loaded.Objects.Count + " object(s), " + (targeted ? "targeted" : "full"));
            SnapshotPublished?.Invoke(loaded);
            return loaded;
        }

        private static async Task<MetadataSnapshot> QueryAsync(ConnectionInfo connection, List<string> objectNames)
        {
            // The trustServerCertificate choice is read from the current completion settings on
            // every load.
            using (SqlConnection sql = connection.CreateSqlConnection(null, SettingsManager.GetSqlCompletionSettings().trustServerCertificate))
            using (SqlCommand command = sql.CreateCommand())
            {
                string filter = string.Empty;
                if (objectNames != null)
                {
                    var ids = new List<string>();
                    for (int i = 0; i < objectNames.Count; i++)
                    {
                        // Names travel as parameters and OBJECT_ID resolves them on the server; a
                        // name that no longer exists gives NULL and matches no row, which
                        // MergeTargeted reads as a drop.
                        ids.Add("OBJECT_ID(@p" + i + ")");
                        command.Parameters.AddWithValue("@p" + i, objectNames[i]);
                    }
                    filter = " AND o.object_id IN (" + string.Join(", ", ids) + ")";
                }
                // string.Format puts the same filter into all three {0} slots, for objects,
                // columns and parameters; the database, linked server and compatibility queries
                // stay unfiltered.
                command.CommandText = string.Format(CatalogQuery, filter);
                command.CommandTimeout = CommandTimeoutSeconds;
                await sql.OpenAsync().ConfigureAwait(false);
                using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    MetadataSnapshot snapshot = ReadSnapshot(reader);
                    snapshot.Scope = connection.ServerName + "|" + connection.Database;
                    snapshot.Source = "server";
                    // IsPartial marks a result that holds only the changed objects.
                    snapshot.IsPartial = objectNames != null;
                    return snapshot;
                }
            }
        }

        /// <summary>Reads the result sets of CatalogQuery, in its order, into a new snapshot.</summary>
        internal static MetadataSnapshot ReadSnapshot(DbDataReader reader)
        {
            // The reader must deliver the six result sets in CatalogQuery's order; each NextResult
            // below moves to the next one.
            var snapshot = new MetadataSnapshot { LoadedUtc = DateTime.UtcNow };
            var byId = new Dictionary<int, DatabaseObjectMetadata>();
            while (reader.Read())
            {
                var item = new DatabaseObjectMetadata
                {
                    Schema = reader.GetString(1),
                    Name = reader.GetString(2),
                    Kind = KindOf(reader.GetString(3).Trim()),
                    Description = reader.IsDBNull(4) ? null : reader.GetString(4)
                };
                // The later result sets find their owning object by object_id through this map.
                byId[reader.GetInt32(0)] = item;
                snapshot.Objects.Add(item);
            }

            reader.NextResult();
            while (reader.Read())
            {
                DatabaseObjectMetadata owner;
                // Rows whose object is not in the first result set are skipped.
                if (!byId.TryGetValue(reader.GetInt32(0), out owner)) continue;
                // A DBNull is_nullable reads as not nullable.
                owner.Columns.Add(new ColumnMetadata
                {
                    Name = reader.GetString(1),
                    DataType = reader.GetString(2),
                    MaxLength = reader.GetInt16(3),
                    Precision = reader.GetByte(4),
                    Scale = reader.GetByte(5),
                    IsNullable = !reader.IsDBNull(6) && reader.GetBoolean(6),
                    Ordinal = reader.GetInt32(7),
                    Description = reader.IsDBNull(8) ? null : reader.GetString(8)
                });
            }

            reader.NextResult();
            while (reader.Read())
            {
                DatabaseObjectMetadata owner;
                if (!byId.TryGetValue(reader.GetInt32(0), out owner)) continue;
                // Parameters go into one flat list tagged with the owner's qualified name, not
                // onto the object.
                snapshot.Parameters.Add(new RoutineParameterMetadata
                {
                    ObjectName = owner.QualifiedName,
                    Name = reader.GetString(1),
                    DataType = reader.GetString(2),
                    MaxLength = reader.GetInt16(3),
                    Precision = reader.GetByte(4),
                    Scale = reader.GetByte(5),
                    IsOutput = reader.GetBoolean(6),
                    HasDefaultValue = reader.GetBoolean(7),
                    Ordinal = reader.GetInt32(8)
                });
            }

            reader.NextResult();
            while (reader.Read()) snapshot.Databases.Add(reader.GetString(0));
            reader.NextResult();
            while (reader.Read()) snapshot.LinkedServers.Add(reader.GetString(0));
            reader.NextResult();
            // Convert.ToInt32 takes whatever integer type the provider returns; with no row or a
            // NULL, CompatibilityLevel keeps its default.
            if (reader.Read() && !reader.IsDBNull(0)) snapshot.CompatibilityLevel = Convert.ToInt32(reader.GetValue(0));
            return snapshot;
        }

        private static CompletionItemKind KindOf(string type)
        {
            switch (type)
            {
                case "U": return CompletionItemKind.Table;
                case "V": return CompletionItemKind.View;
                case "P":
                case "PC":
                case "X": return CompletionItemKind.Procedure;
                case "SN": return CompletionItemKind.Synonym;
                case "SO": return CompletionItemKind.Sequence;
                // The remaining codes in the object filter (FN, IF, TF, FS, FT) and any other code
                // map to Function.
                default: return CompletionItemKind.Function;
            }
        }

        /// <summary>
        /// The previous snapshot with the changed objects replaced by what the targeted load found;
        /// a changed object it did not find was dropped.
        /// </summary>
        internal static MetadataSnapshot MergeTargeted(MetadataSnapshot previous, MetadataSnapshot loaded, SchemaChangeSet changes)
        {
            // An unqualified change names the object in any schema.
            Func<string, bool> changed = name =>
            {
                // Both sides are normalized before comparing; an unqualified change such as Orders
                // matches dbo.Orders and sales.Orders through the suffix test.
                string normalized = Helper.DatabaseIdentifier.NormalizeSqlServer(name);
                return changes.Objects.Select(Helper.DatabaseIdentifier.NormalizeSqlServer).Any(o =>
                    o == normalized || (o.IndexOf('.') < 0 && normalized.EndsWith("." + o, StringComparison.Ordinal)));
            };
            // Scope comes from the previous snapshot; LoadAsync sets Revision and PublishedUtc on
            // the result afterwards.
            var merged = new MetadataSnapshot
            {
                Scope = previous.Scope,
                Source = loaded.Source,
                CompatibilityLevel = loaded.CompatibilityLevel,
                LoadedUtc = loaded.LoadedUtc
            };
            // Changed objects are removed from the old list and replaced by the loaded ones, so a
            // changed object the targeted query did not find disappears.
            merged.Objects.AddRange(previous.Objects.Where(o => !changed(o.QualifiedName)));
            merged.Objects.AddRange(loaded.Objects);
            merged.Parameters.AddRange(previous.Parameters.Where(p => !changed(p.ObjectName)));
            merged.Parameters.AddRange(loaded.Parameters);
            // Databases and linked servers come only from the new load, whose queries for them are
            // unfiltered.
            merged.Databases.AddRange(loaded.Databases);
            merged.LinkedServers.AddRange(loaded.LinkedServers);
            return merged;
        }
    }
}
