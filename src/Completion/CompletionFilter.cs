/*
 * Ranks completion candidates for one popup refresh and returns the best few, best first, without
 * sorting the whole set. Filter cleans the prefix and derives a letter mask, a minimum match
 * strength and an optional usage-boost map. Scan passes each candidate through the variable, mask
 * and match tests and feeds the survivors to a bounded TopNHeap. When a prefix of three or more
 * characters yields nothing, Filter runs Scan once more without the mask and with fuzzy matching.
 * The heap holds the weakest kept candidate at its root, and ToSortedList orders only those kept
 * candidates.
 */
using System;
using System.Collections.Generic;

namespace MSSQLTool.Completion
{
    /// <summary>
    /// Filters indexed completion candidates without sorting the whole candidate set.
    /// The implementation keeps only the requested number of winners for each popup refresh.
    /// </summary>
    internal static class CompletionFilter
    {
        /// <summary>
        /// Returns at most max(1, maximumItems) items, best first, and may return an empty list. A
        /// null prefix is treated as empty text.
        /// </summary>
        public static List<CompletionItem> Filter(IReadOnlyList<CompletionItem> candidates, string prefix,
            int maximumItems, bool explicitRequest = true)
        {
            var clean = SqlCompletionAnalyzer.Clean(prefix ?? string.Empty);
            bool variableMode = clean.Length > 0 && clean[0] == '@';
            // TrimStart removes every leading '@', so "@@ord" searches for "ord" while still in
            // variable mode.
            var lookup = clean.TrimStart('@');
            // A mask of 0 turns off the letter-mask test in Scan entirely.
            uint mask = PrefixMask(lookup);
            // A zero or negative maximumItems still gives a one-slot heap, because TopNHeap sizes
            // its arrays from this value.
            int capacity = Math.Max(1, maximumItems);
            // When the setting is off, boosts stays null and Scan skips every usage lookup.
            var boosts = SettingsManager.GetSqlCompletionSettings().preferRecentlyUsed
                ? CompletionUsageStore.BoostMap()
                : null;
            // Fuzzy work is linear in the candidate count.  Very large generated
            // projects stay responsive by keeping typo-tolerance for short lists.
            bool allowFuzzy = candidates.Count <= 4000;

            // Automatic requests for one or two typed characters only accept
            // reasonably strong matches; explicit requests and longer prefixes
            // accept every match.
            int minimumMatch = explicitRequest || lookup.Length == 0 || lookup.Length >= 3 ? 0 :
                lookup.Length == 1 ? 30 : 25;
            // For example, an automatic request for "or" has a floor of 25, so weaker matches are
            // dropped, while typing "ord" lowers the floor to 0.
            var heap = Scan(candidates, lookup, mask, capacity, boosts, allowFuzzy, minimumMatch, variableMode);
            // If PrefixMask already returned 0 because of a non-ASCII letter, the retry still
            // differs from the first pass by forcing fuzzy matching on.
            if (heap.Count == 0 && minimumMatch == 0 && lookup.Length >= 3)
            {
                // Nothing survived the letter-mask test, so a longer query is
                // retried once without the mask and with fuzzy matching allowed.
                heap = Scan(candidates, lookup, 0, capacity, boosts, true, minimumMatch, variableMode);
            }
            return heap.ToSortedList();
        }

        /// <summary>
        /// Scans the candidates in list order and offers each survivor to a heap of the given
        /// capacity. The list position goes in as the final tie-break.
        /// </summary>
        static TopNHeap Scan(IReadOnlyList<CompletionItem> candidates, string prefix,
            uint prefixMask, int capacity, Dictionary<string, int> boosts, bool allowFuzzy,
            int minimumMatch, bool variablePrefix)
        {
            var heap = new TopNHeap(capacity);
            for (int index = 0; index < candidates.Count; index++)
            {
                var candidate = candidates[index];
                if (candidate == null) continue;
                // DECLARE @ lists only '@'-names; a leading '@' in the text is
                // SQL syntax, not part of the variable being typed.
                if (variablePrefix && !(candidate.DisplayText ?? string.Empty).StartsWith("@",
                    System.StringComparison.Ordinal)) continue;
                // A candidate passes only if its MatchMask has every bit of the prefix mask set.
                // For "Ord", that means the bits for d, o and r.
                if (prefixMask != 0 && (candidate.MatchMask & prefixMask) != prefixMask) continue;
                int match = SqlCompletionAnalyzer.MatchItem(candidate, prefix, allowFuzzy);
                if (match < minimumMatch) continue;

                // The clamped item score plus a usage boost of -8 to +12 spans less than 1024, so
                // a higher match value always outranks a lower one. For example, match 30 with
                // Score 900 gives 30*1024+400 = 31120.
                int score = match * 1024 + Math.Max(-400, Math.Min(400, candidate.Score));
                if (boosts != null && boosts.Count > 0) score += CompletionUsageStore.Boost(boosts, candidate);
                heap.Add(candidate, score, index);
            }
            return heap;
        }

        /// <summary>
        /// Folds ASCII letters case-insensitively into bits 0 to 25 ("Ab" and "ba" both give 0b11)
        /// and ignores digits, '_' and other non-letters.
        /// </summary>
        static uint PrefixMask(string prefix)
        {
            uint mask = 0;
            if (string.IsNullOrEmpty(prefix)) return mask;
            for (int index = 0; index < prefix.Length; index++)
            {
                char c = prefix[index];
                if (c >= 'a' && c <= 'z') mask |= 1u << (c - 'a');
                else if (c >= 'A' && c <= 'Z') mask |= 1u << (c - 'A');
                else if (char.IsLetter(c)) return 0;
            }
            return mask;
        }

        /// <summary>
        /// A bounded heap kept in three parallel arrays. The root holds the weakest retained entry,
        /// so it is the one a new candidate must beat.
        /// </summary>
        sealed class TopNHeap
        {
            readonly int capacity;
            readonly CompletionItem[] items;
            readonly int[] scores;
            /// <summary>
            /// Holds each entry's position in the candidate list, used only to break ties.
            /// </summary>
            readonly int[] order;
            int count;

            public TopNHeap(int capacity)
            {
                this.capacity = capacity;
                items = new CompletionItem[capacity];
                scores = new int[capacity];
                order = new int[capacity];
            }

            public int Count { get { return count; } }

            /// <summary>
            /// Fills free slots first. Once full, a candidate that does not outrank the root,
            /// including an exact tie, is dropped without touching the heap.
            /// </summary>
            public void Add(CompletionItem item, int score, int index)
            {
                if (count < capacity)
                {
                    items[count] = item; scores[count] = score; order[count] = index;
                    count++;
                    SiftUp(count - 1);
                    return;
                }
                if (!IsBetter(score, index, item, scores[0], order[0], items[0])) return;
                items[0] = item; scores[0] = score; order[0] = index;
                SiftDown(0);
            }

            /// <summary>
            /// Sorts an array of row numbers instead of the arrays themselves, so items, scores and
            /// order stay aligned and the heap is left unchanged.
            /// </summary>
            public List<CompletionItem> ToSortedList()
            {
                var result = new List<CompletionItem>(count);
                var rows = new int[count];
                for (int index = 0; index < count; index++) rows[index] = index;
                Array.Sort(rows, (left, right) => Compare(items[left], scores[left], order[left],
                    items[right], scores[right], order[right]));
                foreach (var row in rows) result.Add(items[row]);
                return result;
            }

            // The heap root is the weakest retained candidate, so each candidate
            // is compared with it in O(1) and only accepted winners change order.
            void SiftUp(int index)
            {
                // Moves the new entry toward the root while it ranks below its parent.
                while (index > 0)
                {
                    int parent = (index - 1) / 2;
                    if (Compare(items[parent], scores[parent], order[parent],
                        items[index], scores[index], order[index]) >= 0) break;
                    Swap(parent, index);
                    index = parent;
                }
            }

            void SiftDown(int index)
            {
                while (true)
                {
                    int left = index * 2 + 1;
                    if (left >= count) break;
                    int right = left + 1;
                    int child = left;
                    // Follows the weaker child so that the weakest entry ends up at the root.
                    if (right < count && Compare(items[right], scores[right], order[right],
                        items[left], scores[left], order[left]) > 0) child = right;
                    if (Compare(items[index], scores[index], order[index],
                        items[child], scores[child], order[child]) >= 0) break;
                    Swap(index, child);
                    index = child;
                }
            }

            void Swap(int left, int right)
            {
                var item = items[left]; items[left] = items[right]; items[right] = item;
                int score = scores[left]; scores[left] = scores[right]; scores[right] = score;
                int index = order[left]; order[left] = order[right]; order[right] = index;
            }

            static bool IsBetter(int score, int index, CompletionItem item,
                int otherScore, int otherIndex, CompletionItem other)
            {
                return Compare(item, score, index, other, otherScore, otherIndex) < 0;
            }

            /// <summary>
            /// A negative result means left ranks first. The comparison uses the higher score, then
            /// DisplayText ordinal ignoring case, then the lower list index, so the order is total
            /// and repeatable.
            /// </summary>
            static int Compare(CompletionItem left, int leftScore, int leftIndex,
                CompletionItem right, int rightScore, int rightIndex)
            {
                if (leftScore != rightScore) return leftScore > rightScore ? -1 : 1;
                int compare = string.Compare(left?.DisplayText ?? string.Empty,
                    right?.DisplayText ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                if (compare != 0) return compare;
                return leftIndex.CompareTo(rightIndex);
            }
        }
    }
}
