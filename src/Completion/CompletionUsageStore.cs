/*
 * Keeps a small JSON file of accepted and skipped completion items and turns it into ranking
 * adjustments. The Gate lock guards the in-memory list, which EnsureLoaded reads from disk on
 * first use. Record, Remove and Clear change the list and rewrite the whole file. Snapshot, Boost
 * and BoostMap only read it, and the map-based Boost needs no lock. RankAdjustment combines
 * ComputeBoost's count-and-recency bonus with a penalty for skips within the last week.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace MSSQLTool.Completion
{
    /// <summary>One completion item's accepted-use and skip counts.</summary>
    internal sealed class CompletionUsageEntry
    {
        /// <summary>
        /// Not persisted; it reports null when LastUsedUtc was never set.
        /// </summary>
        [JsonIgnore]
        public DateTime? LastUsedLocal
        {
            get { return LastUsedUtc == default(DateTime) ? (DateTime?)null : LastUsedUtc.ToLocalTime(); }
        }

        public string Scope { get; set; }
        public string Kind { get; set; }
        public string Display { get; set; }
        public int Count { get; set; }
        public int Skipped { get; set; }
        public DateTime LastUsedUtc { get; set; }

        /// <summary>
        /// Null parts become empty, so Scope "db", Kind null and Display "t" give "db||t".
        /// </summary>
        public string Key { get { return (Scope ?? string.Empty) + "|" + (Kind ?? string.Empty) + "|" + (Display ?? string.Empty); } }

        /// <summary>
        /// For example, Display "Orders", Count 3 and Scope "db1" give "Orders  x3  -  db1".
        /// </summary>
        public string Summary { get { return (Display ?? string.Empty) + "  x" + Count.ToString() + (string.IsNullOrWhiteSpace(Scope) ? string.Empty : "  -  " + Scope); } }
    }

    /// <summary>
    /// Tiny per-machine usage survey for completion ranking.  It stores only
    /// object/routine/keyword names and counters, never query text or values.
    /// </summary>
    internal static class CompletionUsageStore
    {
        const int MaxEntries = 400;
        static readonly object Gate = new object();
        /// <summary>
        /// Null means not loaded yet, which makes the next EnsureLoaded read the file.
        /// </summary>
        static List<CompletionUsageEntry> entries;
        static string filePathOverride;

        internal static string FilePath
        {
            get { return filePathOverride ?? Path.Combine(AppPaths.Root, "completion-history.json");
            }
        }

        /// <summary>
        /// Returns a new list ordered by most recent use, then by higher count.
        /// </summary>
        public static IReadOnlyList<CompletionUsageEntry> Snapshot()
        {
            lock (Gate)
            {
                EnsureLoaded();
                return entries.OrderByDescending(e => e.LastUsedUtc).ThenByDescending(e => e.Count).ToList();
            }
        }

        /// <summary>
        /// Finds or creates the entry for scope, kind and display text, updates its counters and
        /// timestamp, trims the list, and rewrites the file.
        /// </summary>
        public static void Record(string scope, CompletionItem item, bool skipped = false)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.DisplayText)) return;
            lock (Gate)
            {
                EnsureLoaded();
                string kind = item.UsageKind;
                // Matches ignores case, so "Orders" and "orders" update the same entry instead of
                // adding a duplicate.
                var existing = entries.FirstOrDefault(e => Matches(e, scope, kind, item.DisplayText));
                if (existing == null)
                {
                    existing = new CompletionUsageEntry { Scope = scope ?? string.Empty, Kind = kind, Display = item.DisplayText };
                    entries.Add(existing);
                }
                // Skips saturate at 4, while an accepted use raises Count (capped at 9999) and
                // removes one skip.
                if (skipped) existing.Skipped = Math.Min(4, existing.Skipped + 1);
                else
                {
                    existing.Count = Math.Min(9999, existing.Count + 1);
                    existing.Skipped = Math.Max(0, existing.Skipped - 1);
                }
                // Skips refresh the timestamp too, which keeps their penalty within
                // RankAdjustment's seven-day window.
                existing.LastUsedUtc = DateTime.UtcNow;
                Trim();
                Save();
            }
        }

        /// <summary>
        /// Removes every matching entry. The file is rewritten only if at least one entry was
        /// removed.
        /// </summary>
        public static bool Remove(string scope, string kind, string display)
        {
            lock (Gate)
            {
                EnsureLoaded();
                int removed = entries.RemoveAll(e => Matches(e, scope, kind, display));
                if (removed <= 0) return false;
                Save();
                return true;
            }
        }

        /// <summary>
        /// Replaces the list without loading it first, so the file is overwritten with an empty
        /// list.
        /// </summary>
        public static void Clear()
        {
            lock (Gate)
            {
                entries = new List<CompletionUsageEntry>();
                Save();
            }
        }

        public static int Boost(CompletionItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.DisplayText)) return 0;
            lock (Gate)
            {
                EnsureLoaded();
                // Does a linear, case-insensitive search on the item's ScopeKey, UsageKind and
                // DisplayText.
                var entry = entries.FirstOrDefault(e => Matches(e, item.ScopeKey, item.UsageKind, item.DisplayText));
                return entry == null ? 0 : RankAdjustment(entry, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Computes every adjustment under one lock with one timestamp, so a filter pass can then
        /// look values up without locking. A later entry whose Key matches an earlier one ignoring
        /// case overwrites it.
        /// </summary>
        internal static Dictionary<string, int> BoostMap()
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            lock (Gate)
            {
                EnsureLoaded();
                if (entries.Count == 0) return map;
                var now = DateTime.UtcNow;
                foreach (var entry in entries) map[entry.Key] = RankAdjustment(entry, now);
            }
            return map;
        }

        /// <summary>
        /// Looks the item up by its UsageKey and returns 0 for a missing key, an empty map or a
        /// blank display text.
        /// </summary>
        internal static int Boost(Dictionary<string, int> map, CompletionItem item)
        {
            int value;
            return map != null && map.Count > 0 && item != null && !string.IsNullOrWhiteSpace(item.DisplayText) &&
                map.TryGetValue(item.UsageKey, out value) ? value : 0;
        }

        /// <summary>The usage bonus from the accepted count (capped) and how
        /// recently the item was last used.</summary>
        internal static int ComputeBoost(int count, DateTime lastUsedUtc, DateTime nowUtc)
        {
            // Count is clamped to 0–4 and worth 2 points each. For example, count 10 last used 3
            // days ago gives 8+3 = 11.
            int boost = Math.Max(0, Math.Min(4, count)) * 2;
            // A timestamp in the future counts as zero days old and earns the full +4.
            double days = Math.Max(0, (nowUtc - lastUsedUtc).TotalDays);
            if (days <= 1) boost += 4;
            else if (days <= 7) boost += 3;
            else if (days <= 30) boost += 2;
            else boost++;
            return boost;
        }

        static int RankAdjustment(CompletionUsageEntry entry, DateTime now)
        {
            // An entry that only has skips gets no bonus, just the penalty. For example, Count 1
            // and Skipped 2 at two days old gives 2+3-4 = 1.
            int value = entry.Count > 0 ? ComputeBoost(entry.Count, entry.LastUsedUtc, now) : 0;
            // Skips count against an item only within a week of its last use.
            if (now - entry.LastUsedUtc <= TimeSpan.FromDays(7))
                value -= 2 * Math.Max(0, Math.Min(4, entry.Skipped));
            return value;
        }

        /// <summary>Points the store at another file and drops anything already
        /// loaded; the next load or save uses the new path.</summary>
        internal static void UseFileForTests(string path)
        {
            lock (Gate) { filePathOverride = path; entries = null; }
        }

        static bool Matches(CompletionUsageEntry entry, string scope, string kind, string display)
        {
            return string.Equals(entry.Scope ?? string.Empty, scope ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(entry.Kind ?? string.Empty, kind ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(entry.Display ?? string.Empty, display ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs only when the list exceeds 400 entries and keeps the 400 used most recently.
        /// </summary>
        static void Trim()
        {
            if (entries.Count <= MaxEntries) return;
            entries = entries.OrderByDescending(e => e.LastUsedUtc).Take(MaxEntries).ToList();
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or JSON null, leaves an empty list. Loaded
        /// entries that are null or have a blank Display are dropped.
        /// </summary>
        static void EnsureLoaded()
        {
            if (entries != null) return;
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonConvert.DeserializeObject<List<CompletionUsageEntry>>(File.ReadAllText(FilePath));
                    if (loaded != null) { entries = loaded.Where(e => e != null && !string.IsNullOrWhiteSpace(e.Display)).ToList(); return; }
                }
            }
            catch (Exception) { }
            entries = new List<CompletionUsageEntry>();
        }

        /// <summary>
        /// Failures are swallowed, so the in-memory list stays current even when the file cannot be
        /// written.
        /// </summary>
        static void Save()
        {
            try
            {
                string target = FilePath;
                string directory = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // Writing the text to a temporary file first means a failed write leaves the
                // existing file intact.
                string temp = target + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(entries, Formatting.Indented));
                // File.Move throws when the destination exists, so the old file is deleted first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(temp, target);
            }
            catch (Exception) { }
        }
    }
}
