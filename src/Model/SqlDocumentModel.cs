/*
 * Builds a SQL document model from text by tokenizing it and indexing its statements, and keeps up
 * to six recent models in a shared, lock-guarded list so repeated requests for the same text reuse
 * one instance. Get matches on a hash plus an ordinal text comparison and moves hits to the end,
 * while misses are built outside the lock, appended, and evicted from the front. Each model caches
 * scope trees per statement range. A helper converts between character offsets and zero-based
 * line/column pairs.
 */
using System;
using System.Collections.Generic;

namespace MSSQLTool.Model
{
    internal sealed class SqlDocumentModel
    {
        private const int CacheCapacity = 6;
        private static readonly object CacheGate = new object();
        private static readonly List<CacheEntry> Cache = new List<CacheEntry>();
        private readonly Dictionary<SqlStatementRange, SqlScopeTree> scopes = new Dictionary<SqlStatementRange, SqlScopeTree>();
        public string Text { get; private set; } = string.Empty;
        public int Version { get; private set; }
        public List<SqlToken> Tokens { get; private set; } = new List<SqlToken>();
        public SqlStatementIndex Statements { get; private set; } = new SqlStatementIndex();
        public static SqlDocumentModel Create(string text)
        {
            string value = text ?? string.Empty;
            // Version is the text hash, not an edit counter, and Tokens is assigned here so that
            // Build below can use it.
            SqlDocumentModel document = new SqlDocumentModel { Text = value, Version = Hash(value), Tokens = SqlTokenizer.Tokenize(value) };
            document.Statements = SqlStatementIndex.Build(value, document.Tokens);
            return document;
        }
        public static SqlDocumentModel Get(string text)
        {
            string value = text ?? string.Empty; int version = Hash(value);
            lock (CacheGate)
            {
                for (int i = Cache.Count - 1; i >= 0; i--)
                {
                    CacheEntry entry = Cache[i];
                    if (entry.Version == version && string.Equals(entry.Model.Text, value, StringComparison.Ordinal))
                    {
                        // Moving a hit to the end keeps the list in recency order, so trimming at
                        // index 0 drops the least recently used model.
                        if (i != Cache.Count - 1) { Cache.RemoveAt(i); Cache.Add(entry); }
                        return entry.Model;
                    }
                }
            }
            // Tokenizing happens outside the lock so other callers are not held up during the
            // build.
            SqlDocumentModel created = Create(value);
            lock (CacheGate)
            {
                Cache.Add(new CacheEntry { Version = created.Version, Model = created });
                while (Cache.Count > CacheCapacity) Cache.RemoveAt(0);
            }
            return created;
        }
        public SqlScopeTree ScopeOf(SqlStatementRange statement)
        {
            // A null statement gets a fresh tree on every call and is never cached.
            if (statement == null) return SqlScopeTree.Build(Text, Tokens, null);
            lock (scopes) { if (scopes.TryGetValue(statement, out SqlScopeTree cached)) return cached; cached = SqlScopeTree.Build(Text, Tokens, statement); scopes[statement] = cached; return cached; }
        }
        public SqlStatementRange StatementAt(int offset) => Statements.At(offset);
        /// <summary>
        /// This is 32-bit FNV-1a over UTF-16 chars, and unchecked lets the multiply wrap. Equal
        /// hashes alone are not trusted, which is why Get also compares the text.
        /// </summary>
        public static int Hash(string value) { unchecked { if (string.IsNullOrEmpty(value)) return 0; int hash = (int)2166136261; for (int i = 0; i < value.Length; i++) hash = (hash ^ value[i]) * 16777619; return hash; } }
        private sealed class CacheEntry { public int Version; public SqlDocumentModel Model; }
    }
    internal static class TextPositions
    {
        public static void ToLineColumn(string text, int offset, out int line, out int column)
        {
            line = 0; column = 0; if (string.IsNullOrEmpty(text)) return;
            int limit = Math.Max(0, Math.Min(offset, text.Length));
            for (int i = 0; i < limit; i++) { if (text[i] == '\n') { line++; column = 0; } else if (text[i] != '\r') column++; }
        }
        public static int ToOffset(string text, int line, int column)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int currentLine = 0;
            int offset = 0;
            while (currentLine < line && offset < text.Length)
            {
                int next = text.IndexOf('\n', offset);
                // When the text has fewer lines than requested, the end of the text is returned.
                if (next < 0) return text.Length;
                offset = next + 1; currentLine++;
            }
            return Math.Min(text.Length, offset + Math.Max(0, column));
        }
    }
}
