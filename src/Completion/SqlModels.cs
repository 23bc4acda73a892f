/*
 * Holds the data that completion works on: candidate items, and the database metadata they are
 * built from (objects, columns, routine parameters, indexes, constraints). CompletionItem caches
 * derived keys and match data and resolves insert text, description and detail lazily, so each
 * setter that feeds a cached value clears that cache. Metadata setters pass short repeated strings
 * through MetadataStringPool so that equal values share one instance. MetadataSnapshot gathers one
 * database's metadata and hands out a SnapshotObjectIndex, which is rebuilt whenever the object
 * count changes and finds objects by normalized qualified or bare name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MSSQLTool.Helper;

namespace MSSQLTool.Completion
{
    // 補完候補と関連メタデータのデータ型。

    internal sealed class CompletionItem
    {
        private string displayText;
        private CompletionItemKind kind;
        private string key;
        private string scopeKey;
        private string usageKey;
        private string usageContext;
        private string matchText;
        private string bareMatchText;
        /// <summary>
        /// A bitmask of the letters in MatchText. matchMaskReady records whether it has been
        /// computed, because zero is a valid mask for text with no ASCII letters.
        /// </summary>
        private uint matchMask;
        private bool matchMaskReady;
        private string insertText;

        // InsertText / Description / DetailText は、既存の完了候補・ToString・
        // SignatureHelp からプロパティ名を変えずに使われる。内部だけで遅延評価
        // （参照解決やパラメータ表示生成）を挟み、即時生成の値と常に等価に保つ。
        public string DisplayText
        {
            get => displayText;
            set
            {
                // Every cache derived from the display text is dropped here. The next read of Key,
                // UsageKey, MatchText, BareMatchText or MatchMask recomputes it.
                displayText = value;
                key = null;
                usageKey = null;
                matchText = null;
                bareMatchText = null;
                matchMaskReady = false;
            }
        }

        public string InsertText
        {
            get
            {
                // The provider runs at most once: its result is kept and the provider is dropped.
                // If it returns null, it is still dropped and the object source below is tried.
                if (insertText == null && insertTextProvider != null)
                {
                    insertText = insertTextProvider();
                    insertTextProvider = null;
                }
                // A null result from ObjectInsertText leaves the field null, so this branch runs
                // again on the next read.
                if (insertText == null && ObjectSource != null)
                {
                    // alias と省略済み schema は呼出し時点の文脈。
                    insertText = SqlCompletionAnalyzer.ObjectInsertText(
                        ObjectSource, OmitSchema, AutoAlias ? AliasContext : null);
                }
                return insertText;
            }
            // Setting a value discards any pending provider, so the provider cannot later replace
            // the explicit text.
            set { insertText = value; insertTextProvider = null; }
        }

        // データベース オブジェクト候補が保持する遅延評価の元データ。

        internal DatabaseObjectMetadata ObjectSource { get; set; }
        /// <summary>
        /// For object items, the insert text is computed from these properties when InsertText is
        /// read. Changing them has no effect once that text has been resolved and cached.
        /// </summary>
        internal string SourceLabel { get; set; }
        internal string SourceOwner { get; set; }
        internal bool OmitSchema { get; set; }
        internal bool AutoAlias { get; set; }
        internal CompletionContext AliasContext { get; set; }
        internal Func<string> InsertTextProvider
        {
            get => insertTextProvider;
            // Setting a provider clears any cached text, so the next InsertText read calls it.
            set { insertTextProvider = value; insertText = null; }
        }
        public CompletionItemKind Kind
        {
            get => kind;
            // Kind is part of Key and UsageKey, so both are cleared. The match data depends only
            // on the display text and is kept.
            set { kind = value; key = null; usageKey = null; }
        }

        internal string Key
        {
            get
            {
                if (key == null)
                {
                    // For example, kind Table with display text "dbo.Orders" gives
                    // "Table|dbo.Orders".
                    key = kind.ToString() + "|" + displayText;
                }
                return key;
            }
        }

        public bool IsSystem { get; set; }

        public int Score { get; set; }

        internal string UsageContext
        {
            get => usageContext;
            set { usageContext = value; usageKey = null; }
        }

        internal string UsageKind
        {
            get
            {
                // This value is not cached; UsageKey caches it. That is why the Kind and
                // UsageContext setters clear usageKey. With kind Column and context "where", the
                // result is "Column:where".
                return string.IsNullOrEmpty(UsageContext)
                    ? Kind.ToString()
                    : Kind + ":" + UsageContext;
            }
        }

        public string ScopeKey
        {
            get => scopeKey;
            set { scopeKey = value; usageKey = null; }
        }

        internal string UsageKey
        {
            get
            {
                if (usageKey == null)
                {
                    // Scope, usage kind and display text joined by '|'. A null scope gives an
                    // empty first segment, as in "|Keyword|SELECT".
                    usageKey =
                        (scopeKey ?? string.Empty) + "|" +
                        UsageKind + "|" +
                        displayText;
                }
                return usageKey;
            }
        }

        internal string MatchText
        {
            get
            {
                if (matchText == null)
                {
                    // Leading '@' characters are stripped, so "@@rowcount" becomes "rowcount".
                    // Null display text becomes an empty string.
                    matchText = (displayText ?? string.Empty).TrimStart('@');
                }
                return matchText;
            }
        }

        internal string BareMatchText
        {
            get
            {
                if (bareMatchText == null)
                {
                    string text = MatchText;
                    // Takes the text after the last dot: "dbo.Orders" gives "Orders". Text without
                    // a dot is returned whole.
                    int dot = text.LastIndexOf('.');
                    bareMatchText = dot < 0 ? text : text.Substring(dot + 1);
                }
                return bareMatchText;
            }
        }

        internal uint MatchMask
        {
            get
            {
                if (!matchMaskReady)
                {
                    string text = MatchText;
                    uint mask = 0;
                    // Sets one bit per ASCII letter, ignoring case. Both 'a' and 'A' set bit 0 and
                    // 'z' sets bit 25, so "Ab" gives binary 11. Digits, '_' and non-ASCII letters
                    // add nothing.
                    for (int i = 0; i < text.Length; i++)
                    {
                        char character = text[i];
                        if (character >= 'a' && character <= 'z')
                        {
                            mask |= 1u << (character - 'a');
                        }
                        else if (character >= 'A' && character <= 'Z')
                        {
                            mask |= 1u << (character - 'A');
                        }
                    }
                    matchMask = mask;
                    matchMaskReady = true;
                }
                return matchMask;
            }
        }

        public string Description
        {
            get
            {
                // Uses the same order as InsertText: the provider once, then the object's
                // DescriptionSummary. That summary is computed again on each read for as long as
                // the result stays null.
                if (description == null && descriptionProvider != null)
                {
                    description = descriptionProvider();
                    descriptionProvider = null;
                }
                if (description == null && ObjectSource != null)
                {
                    description = ObjectSource.DescriptionSummary;
                }
                return description;
            }
            set { description = value; descriptionProvider = null; }
        }

        internal Func<string> DescriptionProvider
        {
            get => descriptionProvider;
            set { descriptionProvider = value; description = null; }
        }

        /// <summary>
        /// True while reading Description would still have to call the provider or consult the
        /// object source, because no value has been resolved or set.
        /// </summary>
        internal bool DescriptionIsDeferred
        {
            get
            {
                return description == null
                    && (descriptionProvider != null || ObjectSource != null);
            }
        }
        private string description;
        private Func<string> insertTextProvider;
        private Func<string> descriptionProvider;

        public string DetailText
        {
            get
            {
                // The provider's result is cached once it is non-null. While the provider keeps
                // returning null, it is called again on each read before the object fallback is
                // tried.
                if (detailText == null && detailTextProvider != null)
                {
                    detailText = detailTextProvider();
                }
                if (detailText == null && ObjectSource != null)
                {
                    detailText = SqlCompletionAnalyzer.ObjectDetail(ObjectSource);
                }
                return detailText;
            }
            // Setting a value drops the provider, so the explicit text stays.
            set { detailText = value; detailTextProvider = null; }
        }

        internal Func<string> DetailTextProvider
        {
            get => detailTextProvider;
            set { detailTextProvider = value; detailText = null; }
        }
        private string detailText;
        private Func<string> detailTextProvider;

        internal CompletionItem Clone()
        {
            // InsertText is copied through its getter, which resolves any pending provider on the
            // original. Description and detail are copied through their backing fields, so their
            // providers stay unresolved. Derived keys and the match mask are not copied; the clone
            // rebuilds them on demand.
            return new CompletionItem
            {
                DisplayText = DisplayText,
                InsertText = InsertText,
                Kind = Kind,
                IsSystem = IsSystem,
                Score = Score,
                ScopeKey = ScopeKey,
                UsageContext = UsageContext,
                ObjectSource = ObjectSource,
                OmitSchema = OmitSchema,
                AutoAlias = AutoAlias,
                AliasContext = AliasContext,
                SourceLabel = SourceLabel,
                SourceOwner = SourceOwner,
                description = description,
                descriptionProvider = descriptionProvider,
                detailText = detailText,
                detailTextProvider = detailTextProvider,
            };
        }

        public override string ToString()
        {
            // Reading Description may run its lazy resolution. Four spaces separate it from the
            // display text.
            return string.IsNullOrWhiteSpace(Description)
                ? DisplayText
                : DisplayText + "    " + Description;
        }
    }

    // 短いメタデータ文字列（型名など）は重複が多いため、最初の共有済み
    // インスタンスへ正規化する。上限に達した後は新たに登録しない。
    internal static class MetadataStringPool
    {
        /// <summary>
        /// The maximum number of distinct strings the pool stores.
        /// </summary>
        private const int Capacity = 1024;

        private static readonly ConcurrentDictionary<string, string> Pool =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        internal static string Share(string value)
        {
            // Both null and empty come back as an empty string, so the pooled setters never store
            // null.
            if (string.IsNullOrEmpty(value))
            {
                return value ?? string.Empty;
            }
            // Strings longer than 64 characters are returned as they are and never pooled.
            if (value.Length > 64)
            {
                return value;
            }

            if (Pool.TryGetValue(value, out string pooled))
            {
                return pooled;
            }
            // Once the capacity is reached, new values pass through unpooled. Entries are never
            // removed.
            if (Pool.Count >= Capacity)
            {
                return value;
            }
            // If two threads add the same value at once, GetOrAdd returns whichever instance was
            // stored first.
            return Pool.GetOrAdd(value, value);
        }
    }

    internal sealed class IndexMetadata
    {
        public string Name { get; set; }
        public string TypeDescription { get; set; }
        public bool IsUnique { get; set; }
        public bool IsPrimaryKey { get; set; }
        /// <summary>
        /// Both lists are created with the instance and cannot be replaced, only filled.
        /// </summary>
        public List<string> KeyColumns { get; } = new List<string>();
        public List<string> IncludedColumns { get; } = new List<string>();
    }

    internal sealed class CheckConstraintMetadata
    {
        public string Name { get; set; }
        public string Definition { get; set; }
    }

    internal sealed class RoutineParameterMetadata
    {
        private string dataType;

        public string ObjectName { get; set; }

        public string Name { get; set; }

        public string DataType
        {
            get => dataType;
            set => dataType = MetadataStringPool.Share(value);
        }

        public bool IsOutput { get; set; }

        public bool HasDefaultValue { get; set; }

        public short MaxLength { get; set; }

        public byte Precision { get; set; }

        public byte Scale { get; set; }

        public int Ordinal { get; set; }

        /// <summary>
        /// Formatted by SqlTypeDisplay from type, length, precision and scale on every read.
        /// </summary>
        public string TypeDisplay
        {
            get
            {
                return SqlTypeDisplay.Format(DataType, MaxLength, Precision, Scale);
            }
        }
    }

    // The names are part of the persisted usage keys (completion-history.json): keep them stable.
    internal enum CompletionItemKind
    {
        Keyword,
        Table,
        View,
        Column,
        Parameter,
        Procedure,
        Function,
        Synonym,
        Sequence,
        Type,
        Snippet,
        Join
    }

    internal sealed class ColumnMetadata
    {
        private string name;
        private string dataType;

        public string Name
        {
            get => name;
            // Column names repeat across tables (Id, Name, CreatedAt), so they are pooled.
            set => name = MetadataStringPool.Share(value);
        }

        public string DataType
        {
            get => dataType;
            // Type names repeat across columns, so they are pooled like Name.
            set => dataType = MetadataStringPool.Share(value);
        }

        public short MaxLength { get; set; }

        public byte Precision { get; set; }

        public byte Scale { get; set; }

        public bool IsNullable { get; set; }

        public int Ordinal { get; set; }

        public string Description { get; set; }

        public string TypeDisplay
        {
            get
            {
                return SqlTypeDisplay.Format(DataType, MaxLength, Precision, Scale);
            }
        }
    }

    internal sealed class DatabaseObjectMetadata
    {
        private string schema;

        /// <summary>
        /// Null or empty for objects the script creates (#temp tables, CTEs).
        /// </summary>
        public string Schema
        {
            get => schema;
            set => schema = MetadataStringPool.Share(value);
        }

        public string Name { get; set; }

        public CompletionItemKind Kind { get; set; }

        public bool IsExternal { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The column list is getter-only and never null. Table-valued functions carry their
        /// result columns here, which tells them apart from scalar functions.
        /// </summary>
        public List<ColumnMetadata> Columns { get; } = new List<ColumnMetadata>();

        /// <summary>
        /// "schema.name", or the bare name when there is no schema. Recomputed on every read.
        /// </summary>
        public string QualifiedName
        {
            get { return string.IsNullOrEmpty(Schema) ? Name : Schema + "." + Name; }
        }

        /// <summary>
        /// The first non-blank line of Description, cut to 120 characters; null without a
        /// description.
        /// </summary>
        public string DescriptionSummary
        {
            get
            {
                // Trim also removes a trailing '\r' that Split leaves on CRLF text. For example,
                // "\n  Order header  \nmore" yields "Order header". A first line of 130 characters
                // is cut to 120 characters plus an ellipsis.
                if (string.IsNullOrWhiteSpace(Description)) return null;
                foreach (string line in Description.Split('\n'))
                {
                    string text = line.Trim();
                    if (text.Length == 0) continue;
                    return text.Length <= 120 ? text : text.Substring(0, 120) + "…";
                }
                return null;
            }
        }
    }

    /// <summary>
    /// One database's metadata as the cache loaded it. The lists are getter-only and never null;
    /// a published snapshot is not changed any more.
    /// </summary>
    internal sealed class MetadataSnapshot
    {
        /// <summary>
        /// The cached lookup index. GetIndex replaces it once it is stale.
        /// </summary>
        private SnapshotObjectIndex index;

        /// <summary>
        /// Shared stand-in for "no metadata"; nothing may be added to it.
        /// </summary>
        public static MetadataSnapshot Empty { get; } = new MetadataSnapshot();

        /// <summary>"server|database" the snapshot belongs to.</summary>
        public string Scope { get; set; }

        /// <summary>Where the snapshot came from (server, disk cache, …).</summary>
        public string Source { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// The database's compatibility level, or 0 when unknown.
        /// </summary>
        public int CompatibilityLevel { get; set; }

        public int Revision { get; set; }

        /// <summary>
        /// default(DateTime) means unknown.
        /// </summary>
        public DateTime LoadedUtc { get; set; }

        public DateTime PublishedUtc { get; set; }

        public bool IsStale { get; set; }

        public bool IsPartial { get; set; }

        public List<DatabaseObjectMetadata> Objects { get; } = new List<DatabaseObjectMetadata>();

        /// <summary>
        /// Parameters of every procedure and function; ObjectName holds the routine's qualified
        /// name.
        /// </summary>
        public List<RoutineParameterMetadata> Parameters { get; } = new List<RoutineParameterMetadata>();

        public List<string> Databases { get; } = new List<string>();

        public List<string> LinkedServers { get; } = new List<string>();

        /// <summary>
        /// Built on first use. It is rebuilt when the object count has changed since, so a
        /// snapshot still being filled is not looked up through a stale index.
        /// </summary>
        public SnapshotObjectIndex GetIndex()
        {
            // The field is read once into a local, so the check and the return see the same
            // instance.
            SnapshotObjectIndex current = index;
            if (current == null || current.Count != Objects.Count)
            {
                current = new SnapshotObjectIndex(Objects);
                index = current;
            }
            return current;
        }
    }

    /// <summary>
    /// Objects of a snapshot by normalized name (DatabaseIdentifier.NormalizeSqlServer), under
    /// both the qualified and the bare name.
    /// </summary>
    internal sealed class SnapshotObjectIndex
    {
        private readonly List<DatabaseObjectMetadata> objects;
        private readonly Dictionary<string, List<DatabaseObjectMetadata>> byName =
            new Dictionary<string, List<DatabaseObjectMetadata>>(StringComparer.Ordinal);

        internal SnapshotObjectIndex(List<DatabaseObjectMetadata> source)
        {
            // Copies the source list, so later additions to the snapshot do not reach this index.
            // Count therefore stays at the size when the index was built, which GetIndex compares
            // against.
            objects = new List<DatabaseObjectMetadata>(source);
            foreach (DatabaseObjectMetadata item in objects)
            {
                // Null entries are skipped here and in Find's fallback scan.
                if (item == null) continue;
                Add(DatabaseIdentifier.NormalizeSqlServer(item.QualifiedName), item);
                // A schema-qualified object is filed under both forms: "dbo.Orders" is stored
                // under the normalized "dbo.Orders" and the normalized "Orders". An object without
                // a schema gets one key, because its qualified name is its bare name.
                if (!string.IsNullOrEmpty(item.Schema)) Add(DatabaseIdentifier.NormalizeSqlServer(item.Name), item);
            }
        }

        internal int Count { get { return objects.Count; } }

        /// <summary>
        /// Returns the first object, in snapshot order, that match accepts for the normalized name.
        /// Objects filed under the name, or under its last one or two parts for a longer name
        /// (db.dbo.t), are tried first; when none is accepted every object is tried, so the result
        /// never depends on how the index filed it. Null when nothing matches.
        /// </summary>
        public DatabaseObjectMetadata Find(string normalizedName, Func<DatabaseObjectMetadata, string, bool> match)
        {
            if (string.IsNullOrEmpty(normalizedName) || match == null) return null;
            string[] parts = normalizedName.Split('.');
            // Tries the longest suffix first. For "db.dbo.t" the keys are "db.dbo.t", then
            // "dbo.t", then "t", while match always receives the full name.
            for (int take = parts.Length; take >= 1; take--)
            {
                string key = string.Join(".", parts, parts.Length - take, take);
                List<DatabaseObjectMetadata> filed;
                if (!byName.TryGetValue(key, out filed)) continue;
                foreach (DatabaseObjectMetadata item in filed)
                {
                    if (match(item, normalizedName)) return item;
                }
            }
            // This full scan in snapshot order finds objects that match accepts even though they
            // were filed under a different key.
            foreach (DatabaseObjectMetadata item in objects)
            {
                if (item != null && match(item, normalizedName)) return item;
            }
            return null;
        }

        private void Add(string key, DatabaseObjectMetadata item)
        {
            // Empty keys are not filed. Objects sharing a key are kept in one list in the order
            // they were added.
            if (string.IsNullOrEmpty(key)) return;
            List<DatabaseObjectMetadata> filed;
            if (!byName.TryGetValue(key, out filed))
            {
                filed = new List<DatabaseObjectMetadata>();
                byName[key] = filed;
            }
            filed.Add(item);
        }
    }
}
