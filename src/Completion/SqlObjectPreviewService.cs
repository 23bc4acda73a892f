/*
 * Builds hover previews for SQL objects and for column or alias references in the editor.
 * ResolveAsync runs a catalog query on a background task and waits for it no longer than the hover
 * timeout. The query result is cached per connection, database, schema and name. ResolveAsync then
 * merges in any matching entry from the in-memory metadata snapshot through WithMetadata, and
 * BuildText turns the result into display lines. BuildReferenceText resolves an identifier against
 * the scope's sources to describe a source or a column. The shared static cache is emptied
 * whenever the metadata cache is invalidated or publishes a snapshot, and also when it reaches its
 * size cap.
 */
#nullable disable
using MSSQLTool.Editor;
using MSSQLTool.Model;
using Microsoft.Data.SqlClient;
using static MSSQLTool.ScriptFactoryAccess;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MSSQLTool.Completion
{
    /// <summary>
    /// Hover data for one object: a preview normally shows one of Definition, Usage with Example,
    /// or Columns, plus Description.
    /// </summary>
    internal sealed class SqlObjectPreview
    {
        public string KindLabel { get; set; }
        public string QualifiedName { get; set; }
        public string Description { get; set; }
        public string Definition { get; set; }
        public string Usage { get; set; }
        public string Example { get; set; }
        public List<string> Columns { get; set; }
        /// <summary>
        /// Set by Query for a procedure, view or trigger whose module definition came back NULL;
        /// functions never set it.
        /// </summary>
        public bool SourceUnavailable { get; set; }
    }

    internal static class SqlObjectPreviewService
    {
        /// <summary>
        /// Used both as the command timeout and as the upper bound for the connect timeout.
        /// </summary>
        private const int QueryTimeoutSeconds = 5;
        private const int MaxCacheEntries = 200;
        /// <summary>
        /// Measured from when the query task is created; it only affects entries that have already
        /// completed.
        /// </summary>
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);
        /// <summary>
        /// ResolveAsync stops waiting after this, but the load task keeps running, so a later hover
        /// can find its cached result.
        /// </summary>
        private static readonly TimeSpan HoverTimeout = TimeSpan.FromSeconds(2);
        private static readonly ConcurrentDictionary<string, CacheEntry> Cache =
            new ConcurrentDictionary<string, CacheEntry>(StringComparer.Ordinal);
        /// <summary>
        /// 0 until the first query failure, then 1 for good, so only one warning is ever logged.
        /// </summary>
        private static int reportedFailure;

        /// <summary>
        /// Subscription failures are swallowed so that initializing the type cannot throw.
        /// </summary>
        static SqlObjectPreviewService()
        {
            try
            {
                SqlMetadataCache.Invalidated += ClearCache;
                SqlMetadataCache.SnapshotPublished += _ => ClearCache();
            }
            catch (Exception)
            {
            }
        }

        private static void ClearCache()
        {
            try
            {
                Cache.Clear();
            }
            catch (Exception)
            {
                // Ignore invalidation failures.
            }
        }

        /// <summary>
        /// Returns null when cancelled or when neither the query nor the snapshot yields anything
        /// showable; a cancellation seen after loading has started returns without logging.
        /// </summary>
        internal static async Task<SqlObjectPreview> ResolveAsync(SqlObjectName name, ConnectionInfo info, CancellationToken token)
        {
            bool logging = ModuleLogSettings.IsEnabled(LogModule.Highlight);
            // The timestamp is taken only when logging is on; LogPreview treats 0 as zero elapsed
            // time.
            long started = logging ? Stopwatch.GetTimestamp() : 0;
            bool cacheHit = false;
            string target = name?.Name ?? string.Empty;
            if (!CanPreview(name) || token.IsCancellationRequested)
                return Complete(target, null, "invalid name", cacheHit, started, logging);
            if (info == null || string.IsNullOrWhiteSpace(info.FullConnectionString))
                return Complete(target, null, "no connection", cacheHit, started, logging);
            // A database named in the identifier overrides the connection's current database.
            string database = string.IsNullOrWhiteSpace(name.Database) ? info.Database : name.Database;
            // A null key means the result is never cached and the snapshot is not consulted, so
            // every hover queries the server.
            string key = CanShareConnectionCache(info) ? KeyOf(info, database, name.Schema, name.Name) : null;
            DatabaseObjectMetadata catalogItem = null;
            try
            {
                // The snapshot is only searched for schema-qualified names in the connection's own
                // database, compared with ordinal case.
                if (key != null && !string.IsNullOrWhiteSpace(name.Schema) &&
                    string.Equals(database, info.Database, StringComparison.Ordinal) &&
                    SqlMetadataCache.TryGetCached(info, out MetadataSnapshot metadata))
                {
                    // External objects are skipped, and the schema and name must match with
                    // ordinal, case-sensitive comparison.
                    catalogItem = metadata.Objects.FirstOrDefault(o =>
                        !o.IsExternal &&
                        string.Equals(o.Schema, name.Schema, StringComparison.Ordinal) &&
                        string.Equals(o.Name, name.Name, StringComparison.Ordinal));
                }
            }
            catch (Exception)
            {
                // A failed snapshot lookup just leaves the preview to the catalog query.
                catalogItem = null;
            }
            SqlObjectPreview preview = null;
            string origin = "catalog";
            try
            {
                // The cache-hit flag comes back through an out parameter, which is why LoadAsync
                // is not itself async.
                Task<SqlObjectPreview> load = LoadAsync(key, info, database, name.Schema, name.Name, out cacheHit);
                // When the token fires, Task.Delay completes cancelled and WhenAny returns it
                // without throwing; the next check then exits.
                Task completed = await Task.WhenAny(load, Task.Delay(HoverTimeout, token)).ConfigureAwait(false);
                if (token.IsCancellationRequested)
                    return null;
                if (completed == load)
                    preview = await load.ConfigureAwait(false);
                else
                    origin = "timeout";
            }
            catch (Exception)
            {
                origin = "error";
            }
            if (token.IsCancellationRequested)
                return null;
            preview = WithMetadata(preview, catalogItem);
            // A cache hit is logged as origin "cache" whatever the origin variable holds.
            return Complete(target, preview, cacheHit ? "cache" : origin, cacheHit, started, logging);
        }

        internal static bool CanPreview(SqlObjectName name)
        {
            // Names that carry a server part are never previewed.
            return name != null && !string.IsNullOrWhiteSpace(name.Name) && string.IsNullOrEmpty(name.Server);
        }

        private static bool CanShareConnectionCache(ConnectionInfo info)
        {
            // The cache key hashes only the connection string, so results are shared only when no
            // access token, token callback or credential adds identity outside it.
            return string.IsNullOrEmpty(info.AccessToken) && info.AccessTokenCallback == null && info.Credential == null;
        }

        private static SqlObjectPreview Complete(string target, SqlObjectPreview preview, string origin, bool cacheHit, long started, bool logging)
        {
            if (logging) LogPreview(target, preview, origin, cacheHit, started);
            // A preview with nothing to display is turned into null.
            return HasBody(preview) ? preview : null;
        }

        private static void LogPreview(string target, SqlObjectPreview preview, string origin, bool cacheHit, long started)
        {
            try
            {
                // Converts ticks to milliseconds; for example, 20,000 ticks at a frequency of
                // 10,000,000 gives 2.0ms.
                double elapsed = started == 0 ? 0 : ((Stopwatch.GetTimestamp() - started) * 1000.0) / Stopwatch.Frequency;
                string result = preview == null
                    ? "none"
                    : (preview.KindLabel ?? "?") + " definition=" + (preview.Definition?.Length ?? 0) +
                      " description=" + (preview.Description?.Length ?? 0) + " columns=" + (preview.Columns?.Count ?? 0) +
                      (preview.SourceUnavailable ? " sourceUnavailable=yes" : string.Empty);
                MSSQLToolPackage._logger?.Info("object preview name='" + target + "' origin=" + origin +
                                               " cache=" + (cacheHit ? "hit" : "miss") + " shown=" + HasBody(preview) +
                                               " result=" + result + " elapsed=" + elapsed.ToString("0.0") + "ms");
            }
            catch (Exception)
            {
                // Logging is diagnostic only.
            }
        }

        /// <summary>
        /// Values from the catalog query win, and the snapshot item fills in kind, name and
        /// description. Snapshot columns are used only when the query supplied no columns,
        /// definition or usage. For example, a timed-out query (null catalog) on a table yields a
        /// Table preview listing the snapshot's columns. A null item returns the catalog unchanged,
        /// even when that is null.
        /// </summary>
        internal static SqlObjectPreview WithMetadata(SqlObjectPreview catalog, DatabaseObjectMetadata item)
        {
            if (item == null)
                return catalog;
            SqlObjectPreview preview = new SqlObjectPreview
            {
                KindLabel = catalog?.KindLabel ?? KindLabel(item.Kind),
                QualifiedName = catalog?.QualifiedName ?? item.QualifiedName,
                Description = catalog?.Description ?? item.Description,
                Definition = catalog?.Definition,
                Usage = catalog?.Usage,
                Example = catalog?.Example,
                SourceUnavailable = catalog?.SourceUnavailable ?? false,
                Columns = catalog?.Columns
            };
            List<ColumnMetadata> columns = item.Columns;
            if (preview.Columns == null && columns != null && columns.Count > 0 &&
                string.IsNullOrWhiteSpace(preview.Definition) && string.IsNullOrWhiteSpace(preview.Usage))
            {
                // Uses the same "Name  type NULL/NOT NULL" layout that Query builds from the
                // columns result set.
                preview.Columns = columns.OrderBy(c => c.Ordinal)
                    .Select(c => c.Name + "  " + c.TypeDisplay + (c.IsNullable ? " NULL" : " NOT NULL")).ToList();
            }
            return preview;
        }

        /// <summary>
        /// Returns null when there is no scope or nothing resolves uniquely. A qualified name
        /// (alias.member) is matched through its qualifier. An unqualified name is first tried as
        /// an alias and then as a column of the visible sources.
        /// </summary>
        internal static string BuildReferenceText(SqlScopeTree scope, SqlObjectName name, int position, MetadataSnapshot metadata)
        {
            if (scope == null)
                return null;
            IReadOnlyList<SqlSource> direct = scope.ReferenceSourcesAt(name.Start);
            SqlSource exact = direct.FirstOrDefault(source => source.Start == name.Start);
            if (exact != null)
            {
                // A source that starts exactly at the identifier gets text only when it names a
                // CTE.
                if (!scope.CteNames.Contains(exact.ObjectName, StringComparer.OrdinalIgnoreCase))
                    return null;
                return SourceName(scope, exact);
            }
            bool hasQualifier = name.Qualifier != null;
            string lookup = hasQualifier ? name.Qualifier : name.Name;
            // Keeps only the matching sources at the greatest depth, which is the nearest scope.
            var byDepth = direct
                .Where(source => source.Matches(lookup))
                .GroupBy(source => source.Depth)
                .OrderByDescending(group => group.Key)
                .FirstOrDefault();
            // Two matches at the same depth, such as a duplicated alias, count as no match.
            SqlSource match = byDepth?.Count() == 1 ? byDepth.First() : null;
            // An unqualified name must be an actual alias, meaning its alias length is non-zero,
            // before it is shown as a source.
            if (match != null && (hasQualifier || match.AliasLength > 0))
            {
                string label = SourceName(scope, match);
                // Hovering on the qualifier part, before MemberStart, describes the source instead
                // of the member.
                if (!hasQualifier || position < name.MemberStart)
                    return LocalizationManager.T("Source") + "  " + label;
                return BuildColumnText(name.Name, label, FindColumn(metadata, match, name.Name));
            }
            // A qualifier that did not resolve to exactly one source, or an unqualified name that
            // matched sources without producing one aliased match, gets no text.
            if (hasQualifier || byDepth != null)
                return null;
            // Unqualified identifier: walk from nearest to outer scope outward — choose
            // the first depth at which at least one source provides the column, ignoring
            // shadowing in wider scopes (so an outer name is not falsely shown ambiguous).
            var candidates = direct
                .Select(candidate => new { Source = candidate, Column = FindColumn(metadata, candidate, name.Name) })
                .Where(candidate => candidate.Column != null)
                .GroupBy(candidate => candidate.Source.Depth)
                .OrderByDescending(group => group.Key)
                .FirstOrDefault();
            if (candidates == null)
                return null;
            // Every source at the chosen depth that has the column is listed, one per line.
            if (candidates.Count() > 1)
                return LocalizationManager.T("Ambiguous column") + "  " + name.Name + Environment.NewLine +
                       string.Join(Environment.NewLine, candidates.Select(candidate => SourceName(scope, candidate.Source)));
            var found = candidates.First();
            return BuildColumnText(name.Name, SourceName(scope, found.Source), found.Column);
        }

        private static string SourceName(SqlScopeTree scope, SqlSource source)
        {
            // Derived tables are labelled by alias, CTEs by their name with a CTE label, and other
            // sources by their bare object name.
            if (source.IsDerived)
                return LocalizationManager.T("Derived table") + "  " + source.Alias;
            if (scope.CteNames.Contains(source.ObjectName, StringComparer.OrdinalIgnoreCase))
                return LocalizationManager.T("CTE") + "  " + source.ObjectName;
            return source.ObjectName;
        }

        // Resolve a source relation to its column via the workspace catalog, but
        // only when the reference is unambiguous: exactly one catalog entry may
        // match the source name (otherwise name resolution may refer to another
        // object and the column must not be attributed).
        private static ColumnMetadata FindColumn(MetadataSnapshot metadata, SqlSource source, string column)
        {
            if (metadata == null || string.IsNullOrEmpty(source.ObjectName))
                return null;
            // Take(2) is enough to tell "exactly one" from "several" without scanning the rest of
            // the catalog.
            var matches = metadata.Objects
                .Where(item => string.Equals(item.QualifiedName, source.ObjectName, StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(item.Name, source.ObjectName, StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToList();
            if (matches.Count != 1)
                return null;
            // The column name is compared case-insensitively; a column that is not found gives
            // null, and the text then carries no type.
            return matches[0].Columns.FirstOrDefault(item => string.Equals(item.Name, column, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Produces, for example, "Column  Id  int NOT NULL", then a line "Source  dbo.Orders",
        /// then the trimmed description if there is one.
        /// </summary>
        private static string BuildColumnText(string name, string source, ColumnMetadata column)
        {
            string text = LocalizationManager.T("Column") + "  " + name;
            if (column != null)
                text += "  " + column.TypeDisplay + (column.IsNullable ? " NULL" : " NOT NULL");
            text += Environment.NewLine + LocalizationManager.T("Source") + "  " + source;
            if (!string.IsNullOrWhiteSpace(column?.Description))
                text += Environment.NewLine + column.Description.Trim();
            return text;
        }

        private static bool HasBody(SqlObjectPreview preview)
        {
            // SourceUnavailable on its own counts as a body, so the "source is unavailable" note
            // can still be shown.
            return preview != null && (!string.IsNullOrWhiteSpace(preview.Definition) ||
                                       !string.IsNullOrWhiteSpace(preview.Usage) ||
                                       !string.IsNullOrWhiteSpace(preview.Description) ||
                                       (preview.Columns != null && preview.Columns.Count > 0) ||
                                       preview.SourceUnavailable);
        }

        /// <summary>
        /// Without a key, every call starts an uncached query. Otherwise the lock makes the lookup
        /// and the insert one step, so concurrent hovers on the same object share one task. An
        /// in-flight task is returned but is not reported as a hit. A completed entry is reused
        /// only if it has not expired, ran to completion and produced a non-null result. Failed or
        /// not-found queries return null, so they are queried again on the next hover.
        /// </summary>
        private static Task<SqlObjectPreview> LoadAsync(string key, ConnectionInfo info, string database, string schema, string name, out bool cacheHit)
        {
            cacheHit = false;
            if (key == null)
                return Task.Run(() => Query(info, database, schema, name));
            lock (Cache)
            {
                if (Cache.TryGetValue(key, out CacheEntry entry))
                {
                    if (!entry.Task.IsCompleted)
                        return entry.Task;
                    if (DateTime.UtcNow < entry.ExpiresUtc && entry.Task.Status == TaskStatus.RanToCompletion &&
                        entry.Task.Result != null)
                    {
                        cacheHit = true;
                        return entry.Task;
                    }
                }
                // At the cap the whole cache is dropped rather than evicting single entries.
                if (Cache.Count >= MaxCacheEntries)
                    Cache.Clear();
                Task<SqlObjectPreview> task = Task.Run(() => Query(info, database, schema, name));
                Cache[key] = new CacheEntry { Task = task, ExpiresUtc = DateTime.UtcNow + CacheLifetime };
                return task;
            }
        }

        internal static string KeyOf(ConnectionInfo info, string database, string schema, string name)
        {
            // Length-prefixing keeps part boundaries distinct: "ab","c" gives "2:ab1:c" while
            // "a","bc" gives "1:a2:bc". Null and empty both give "0:".
            string Part(string value) => (value?.Length ?? 0) + ":" + value;
            using (SHA256 sha = SHA256.Create())
            {
                // The key holds a Base64 SHA-256 hash of the connection string rather than the
                // string itself.
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(info.FullConnectionString))) +
                       Part(database) + Part(schema) + Part(name);
            }
        }

        private static SqlObjectPreview Query(ConnectionInfo info, string database, string schema, string name)
        {
            try
            {
                // A blank database passes null, leaving the connection on its default database.
                using (SqlConnection connection = info.CreateSqlConnection(string.IsNullOrWhiteSpace(database) ? null : database,
                                                                            SettingsManager.GetSqlCompletionSettings().trustServerCertificate))
                {
                    var builder = new SqlConnectionStringBuilder(connection.ConnectionString);
                    // Clamps the connect timeout into 1–5 seconds: 15 and 0 both become 5, while 3
                    // is kept.
                    if (builder.ConnectTimeout <= 0 || builder.ConnectTimeout > QueryTimeoutSeconds)
                    {
                        builder.ConnectTimeout = QueryTimeoutSeconds;
                        connection.ConnectionString = builder.ConnectionString;
                    }
                    string prefix = string.Empty;
                    // Catalog views are qualified with the target database when it differs from
                    // the connection's initial catalog; "]" is doubled, so a]b becomes [a]]b].
                    if (!string.IsNullOrWhiteSpace(database) && !string.Equals(builder.InitialCatalog, database, StringComparison.OrdinalIgnoreCase))
                        prefix = "[" + database.Replace("]", "]]") + "].";
                    connection.Open();
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandTimeout = QueryTimeoutSeconds;
                        command.CommandText = BuildQuery(prefix);
                        command.Parameters.AddWithValue("@name", name);
                        // A NULL schema makes the batch fall back to the caller's default schema
                        // and then dbo.
                        command.Parameters.AddWithValue("@schema", string.IsNullOrWhiteSpace(schema) ? (object)DBNull.Value : schema);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            // No row means the object was not found.
                            if (!reader.Read())
                                return null;
                            string typeDescription = reader.GetString(1);
                            // Functions are recognized by "FUNCTION" in type_desc. Their
                            // definition is dropped in favour of a generated signature, and they
                            // never set SourceUnavailable.
                            bool routine = typeDescription.IndexOf("FUNCTION", StringComparison.Ordinal) >= 0;
                            SqlObjectPreview preview = new SqlObjectPreview
                            {
                                QualifiedName = reader.IsDBNull(0) ? name : reader.GetString(0),
                                KindLabel = KindLabel(typeDescription),
                                Definition = routine || reader.IsDBNull(2) ? null : reader.GetString(2),
                                Description = reader.IsDBNull(3) ? null : reader.GetString(3),
                                SourceUnavailable = !routine && reader.GetInt32(4) == 1
                            };
                            // The second result set holds columns, which are listed only for table
                            // kinds.
                            if (reader.NextResult())
                            {
                                if (typeDescription == "USER_TABLE" || typeDescription == "EXTERNAL_TABLE" || typeDescription == "SYSTEM_TABLE")
                                {
                                    preview.Columns = new List<string>();
                                    while (reader.Read())
                                        preview.Columns.Add(reader.GetString(0) + "  " + ReadType(reader) + (reader.GetBoolean(5) ? " NULL" : " NOT NULL"));
                                }
                            }
                            // NextResult is evaluated before the routine check, so the reader
                            // always advances to the parameter set. Procedures are not routines
                            // here, so their parameters are not read.
                            if (reader.NextResult() && routine)
                            {
                                var parameters = new List<string>();
                                var inputs = new List<string>();
                                // For a table-valued function taking @id int, this yields
                                // "[dbo].[f](@id int) RETURNS TABLE" with the example "SELECT *
                                // FROM [dbo].[f](@id);".
                                string returns = typeDescription.IndexOf("TABLE", StringComparison.Ordinal) >= 0 ? "TABLE" : null;
                                while (reader.Read())
                                {
                                    // parameter_id 0 is the function's return value, which
                                    // supplies the scalar RETURNS type.
                                    if (reader.GetInt32(5) == 0)
                                        returns = ReadType(reader);
                                    else
                                    {
                                        inputs.Add(reader.GetString(0));
                                        parameters.Add(reader.GetString(0) + " " + ReadType(reader));
                                    }
                                }
                                preview.Usage = preview.QualifiedName + "(" + string.Join(", ", parameters) + ")" +
                                                (returns == null ? string.Empty : " RETURNS " + returns);
                                preview.Example = (typeDescription.IndexOf("TABLE", StringComparison.Ordinal) >= 0 ? "SELECT * FROM " : "SELECT ") +
                                    preview.QualifiedName + "(" + string.Join(", ", inputs) + ");";
                            }
                            return preview;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged, and only with the exception type name; every
                // failure returns null.
                if (Interlocked.Exchange(ref reportedFailure, 1) == 0)
                    MSSQLToolPackage._logger?.Warn("SQL object preview could not read the catalog: " + ex.GetType().Name);
                return null;
            }
        }

        private static string ReadType(SqlDataReader reader)
        {
            // Ordinals 1 to 4 (type name, max_length, precision, scale) line up in both the column
            // and the parameter result sets.
            return SqlTypeDisplay.Format(reader.GetString(1), reader.GetInt16(2), reader.GetByte(3), reader.GetByte(4));
        }

        private static string BuildQuery(string prefix)
        {
            // The first statement picks one object_id, preferring the caller's default schema over
            // dbo when no schema is given. If nothing matches, @objectId stays NULL and every
            // later result set is empty. Three result sets follow: the object, its columns and its
            // parameters.
            return @"
DECLARE @objectId int;
SELECT TOP (1) @objectId = o.object_id
FROM " + prefix + @"sys.objects o
JOIN " + prefix + @"sys.schemas s ON s.schema_id = o.schema_id
WHERE o.name = @name
  AND ((@schema IS NOT NULL AND s.name = @schema)
       OR (@schema IS NULL AND s.name IN (SCHEMA_NAME(), N'dbo')))
ORDER BY CASE WHEN s.name = SCHEMA_NAME() THEN 0 ELSE 1 END;

SELECT
       QUOTENAME(s.name) + '.' + QUOTENAME(o.name),
       o.type_desc,
       m.definition,
       CONVERT(nvarchar(4000), (SELECT TOP (1) ep.value FROM " + prefix + @"sys.extended_properties ep
              WHERE ep.class = 1 AND ep.major_id = o.object_id AND ep.minor_id = 0 AND ep.name = N'MS_Description')),
       CASE WHEN o.type IN ('P', 'V', 'TR') AND m.definition IS NULL THEN 1 ELSE 0 END
FROM " + prefix + @"sys.objects o
JOIN " + prefix + @"sys.schemas s ON s.schema_id = o.schema_id
LEFT JOIN " + prefix + @"sys.sql_modules m ON m.object_id = o.object_id
WHERE o.object_id = @objectId;

SELECT c.name, t.name, c.max_length, c.precision, c.scale, c.is_nullable
FROM " + prefix + @"sys.columns c
JOIN " + prefix + @"sys.types t ON t.user_type_id = c.user_type_id
WHERE c.object_id = @objectId
ORDER BY c.column_id;

SELECT p.name, t.name, p.max_length, p.precision, p.scale, p.parameter_id
FROM " + prefix + @"sys.parameters p
JOIN " + prefix + @"sys.types t ON t.user_type_id = p.user_type_id
WHERE p.object_id = @objectId
ORDER BY p.parameter_id;";
        }

        /// <summary>
        /// Emits a title, then the definition, or failing that the usage with its example, or
        /// failing that the column list. The description and the unavailable-source note follow.
        /// Returns null when HasBody is false.
        /// </summary>
        internal static string BuildText(SqlObjectPreview preview)
        {
            if (!HasBody(preview))
                return null;
            var lines = new List<string>();
            // An unknown kind is shown with the title "Object"; a missing name leaves only the
            // trimmed label.
            string title = (LocalizationManager.T(preview.KindLabel ?? "Object") + "  " + (preview.QualifiedName ?? string.Empty)).Trim();
            lines.Add(title);
            if (!string.IsNullOrWhiteSpace(preview.Definition))
            {
                lines.Add(string.Empty);
                lines.Add(preview.Definition);
            }
            else if (!string.IsNullOrWhiteSpace(preview.Usage))
            {
                lines.Add(preview.Usage);
                if (!string.IsNullOrWhiteSpace(preview.Example))
                    lines.Add(LocalizationManager.T("Example:") + " " + preview.Example);
            }
            else if (preview.Columns != null && preview.Columns.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add(LocalizationManager.T("Columns:"));
                lines.AddRange(preview.Columns);
            }
            if (!string.IsNullOrWhiteSpace(preview.Description))
                lines.Add(preview.Description.Trim());
            if (preview.SourceUnavailable && string.IsNullOrWhiteSpace(preview.Definition))
            {
                lines.Add(string.Empty);
                lines.Add(LocalizationManager.T("Source is unavailable. The object may be encrypted or you may lack VIEW DEFINITION permission."));
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Maps catalog type_desc values to display labels. Exact matches are checked before
        /// substring matches, and unrecognised kinds give null.
        /// </summary>
        internal static string KindLabel(string typeDescription)
        {
            if (string.IsNullOrWhiteSpace(typeDescription))
                return null;
            if (typeDescription == "USER_TABLE" || typeDescription == "SYSTEM_TABLE") return "Table";
            if (typeDescription == "EXTERNAL_TABLE") return "External table";
            if (typeDescription == "VIEW") return "View";
            if (typeDescription == "SYNONYM") return "Synonym";
            if (typeDescription == "SEQUENCE_OBJECT") return "Sequence";
            if (typeDescription.IndexOf("PROCEDURE", StringComparison.Ordinal) >= 0) return "Procedure";
            if (typeDescription.IndexOf("TRIGGER", StringComparison.Ordinal) >= 0) return "Trigger";
            if (typeDescription.IndexOf("FUNCTION", StringComparison.Ordinal) >= 0) return "Function";
            return null;
        }

        private static string KindLabel(CompletionItemKind kind)
        {
            // Completion kinds with no case here give null, so WithMetadata leaves the kind label
            // empty.
            switch (kind)
            {
                case CompletionItemKind.Procedure: return "Procedure";
                case CompletionItemKind.View: return "View";
                case CompletionItemKind.Function: return "Function";
                case CompletionItemKind.Table: return "Table";
                case CompletionItemKind.Synonym: return "Synonym";
                case CompletionItemKind.Sequence: return "Sequence";
                case CompletionItemKind.Type: return "Type";
                default: return null;
            }
        }

        /// <summary>
        /// ExpiresUtc is set when the query starts, so the lifetime runs from the start of the load
        /// rather than its completion.
        /// </summary>
        private sealed class CacheEntry
        {
            public Task<SqlObjectPreview> Task;
            public DateTime ExpiresUtc;
        }
    }
}
