using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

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
        private string matchText;
        private string bareMatchText;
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
                // Every cached value derived from the display text is cleared, so it is rebuilt
                // from the new text.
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
                // The provider runs once and is dropped even if it returns null. In that case
                // ObjectSource is used.
                if (insertText == null && insertTextProvider != null)
                {
                    insertText = insertTextProvider();
                    insertTextProvider = null;
                }
                // The result is cached. Changing OmitSchema, AutoAlias or AliasContext after the
                // first read does not change it.
                if (insertText == null && ObjectSource != null)
                {
                    // alias と省略済み schema は呼出し時点の文脈。
                    insertText = SqlCompletionAnalyzer.ObjectInsertText(
                        ObjectSource, OmitSchema, AutoAlias ? AliasContext : null);
                }
                return insertText;
            }
            set { insertText = value; insertTextProvider = null; }
        }

        // データベース オブジェクト候補が保持する遅延評価の元データ。

        internal DatabaseObjectMetadata ObjectSource { get; set; }
        internal string SourceLabel { get; set; }
        internal string SourceOwner { get; set; }
        internal bool OmitSchema { get; set; }
        internal bool AutoAlias { get; set; }
        internal CompletionContext AliasContext { get; set; }
        internal Func<string> InsertTextProvider
        {
            get => insertTextProvider;
            set { insertTextProvider = value; insertText = null; }
        }
        public CompletionItemKind Kind
        {
            get => kind;
            // Only the keys that include the kind are cleared. The match texts do not depend on
            // it.
            set { kind = value; key = null; usageKey = null; }
        }

        internal string Key
        {
            get
            {
                if (key == null)
                {
                    // This gives "<kind>|<display text>".
                    key = kind.ToString() + "|" + displayText;
                }
                return key;
            }
        }

        public bool IsSystem { get; set; }

        public int Score { get; set; }

        internal string UsageContext { get; set; }

        internal string UsageKind
        {
            get
            {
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
                    // The leading '@' is stripped so that "@id" and "id" match the same typed
                    // prefix.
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
                    int dot = text.LastIndexOf('.');
                    // This is the part after the last dot: "dbo.Orders" gives "Orders".
                    bareMatchText = dot < 0 ? text : text.Substring(dot + 1);
                }
                return bareMatchText;
            }
        }

        internal uint MatchMask
        {
            get
            {
                // This sets one bit per ASCII letter, ignoring case and all other characters.
                // "Ab1" gives 0x3.
                if (!matchMaskReady)
                {
                    string text = MatchText;
                    uint mask = 0;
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
        /// This stays true until a description is materialized from a provider or ObjectSource.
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
                // This provider is kept after the call. If it returns null, it runs again on the
                // next read.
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
            set { detailText = value; detailTextProvider = null; }
        }

        internal Func<string> DetailTextProvider
        {
            get => detailTextProvider;
            set { detailTextProvider = value; detailText = null; }
        }
        private string detailText;
        private Func<string> detailTextProvider;

        /// <summary>
        /// Reading InsertText here materializes it. Description and detail are copied through their
        /// fields, so pending providers stay deferred.
        /// </summary>
        internal CompletionItem Clone()
        {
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
            // Reading Description here forces a deferred description to be evaluated.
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
        /// Null becomes empty, and strings over 64 characters are never pooled. The cap is checked
        /// before adding, so concurrent callers can push the count slightly past 1024.
        /// </summary>
        private const int Capacity = 1024;

        private static readonly ConcurrentDictionary<string, string> Pool =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        internal static string Share(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? string.Empty;
            }
            if (value.Length > 64)
            {
                return value;
            }

            if (Pool.TryGetValue(value, out string pooled))
            {
                return pooled;
            }
            if (Pool.Count >= Capacity)
            {
                return value;
            }
            // GetOrAdd returns whichever instance was stored first, so racing callers still get
            // one shared string.
            return Pool.GetOrAdd(value, value);
        }
    }

    internal sealed class IndexMetadata
    {
        public string Name { get; set; }
        public string TypeDescription { get; set; }
        public bool IsUnique { get; set; }
        public bool IsPrimaryKey { get; set; }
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
            // A null type is stored as an empty string.
            set => dataType = MetadataStringPool.Share(value);
        }

        public bool IsOutput { get; set; }

        public bool HasDefaultValue { get; set; }

        public short MaxLength { get; set; }

        public byte Precision { get; set; }

        public byte Scale { get; set; }

        public int Ordinal { get; set; }

        /// <summary>
        /// This is recomputed on every read and not cached.
        /// </summary>
        public string TypeDisplay
        {
            get
            {
                return SqlTypeDisplay.Format(DataType, MaxLength, Precision, Scale);
            }
        }
    }
}
