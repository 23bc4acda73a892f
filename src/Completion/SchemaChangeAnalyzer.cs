using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace MSSQLTool.Completion
{
    /// <summary>
    /// Detects SQL that changes the schema and names the objects it touches, so a targeted
    /// metadata refresh can be used instead of a full reload.
    ///
    /// This is deliberately conservative. A full reload is the safe answer for anything the
    /// scanner cannot prove was a small, well-understood schema change, because a wrong
    /// incremental result produces completions against objects that no longer exist.
    /// </summary>
    internal static class SchemaChangeAnalyzer
    {
        /// <summary>
        /// IgnoreCase matters because T-SQL keywords may be typed in any case; CultureInvariant
        /// keeps that folding the same on every machine locale.
        /// </summary>
        private const RegexOptions Options =
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // A single object name part. Brackets and double quotes, either on their own.
        private const string Part = @"(?:\[[^\]]+\]|""[^""]+""|[A-Za-z_@#$][\w@#$]*)";

        // Up to three parts: [database].[schema].[object].
        private const string QualifiedName =
            Part + @"(?:\s*\.\s*" + Part + @"){0,2}";

        private static readonly Regex CreateOrAlterObject = new Regex(
            @"\b(?:CREATE\s+(?:OR\s+ALTER\s+)?|ALTER\s+)" +
            @"(?:TABLE|VIEW|PROC(?:EDURE)?|FUNCTION|SYNONYM|TYPE|SEQUENCE|TRIGGER)\s+" +
            @"(?:IF\s+(?:NOT\s+)?EXISTS\s+)?(?<name>" + QualifiedName + @")",
            Options);

        /// <summary>
        /// The list runs to the next semicolon, so it can swallow a following statement when the
        /// batch has no semicolons; the loop below trims each item at the first whitespace for that
        /// reason.
        /// </summary>
        private static readonly Regex DropObject = new Regex(
            @"\bDROP\s+(?:TABLE|VIEW|PROC(?:EDURE)?|FUNCTION|SYNONYM|TYPE|SEQUENCE|TRIGGER)\s+" +
            @"(?:IF\s+EXISTS\s+)?(?<list>[^;]+)",
            Options);

        private static readonly Regex TruncateTable = new Regex(
            @"\bTRUNCATE\s+TABLE\s+(?<name>" + QualifiedName + @")",
            Options);

        /// <summary>
        /// The index name itself is not captured; only the table after ON is refreshed, since
        /// indexes are tracked per table.
        /// </summary>
        private static readonly Regex CreateIndex = new Regex(
            @"\bCREATE\s+(?:UNIQUE\s+)?(?:(?:CLUSTERED|NONCLUSTERED)\s+)?INDEX\s+" +
            @"(?:\[[^\]]+\]|[A-Za-z_@#$][\w@#$]*)" + @"\s+ON\s+(?<name>" + QualifiedName + @")",
            Options);

        private static readonly Regex AlterIndex = new Regex(
            @"\bALTER\s+INDEX\s+" + @"(?:\[[^\]]+\]|[A-Za-z_@#$][\w@#$]*)" + @"\s+ON\s+(?<name>" + QualifiedName + @")",
            Options);

        private static readonly Regex DropIndex = new Regex(
            @"\bDROP\s+INDEX\s+" + @"(?:\[[^\]]+\]|[A-Za-z_@#$][\w@#$]*)" + @"\s+ON\s+(?<name>" + QualifiedName + @")",
            Options);

        /// <summary>
        /// Matches every ALTER TABLE, not only ADD COLUMN, so any table alteration marks that table
        /// for refresh.
        /// </summary>
        private static readonly Regex AlterTable = new Regex(
            @"\bALTER\s+TABLE\s+(?<name>" + QualifiedName + @")",
            Options);

        // A schema can contain tables, so creating one means the next load must see it.
        private static readonly Regex SchemaOperation = new Regex(
            @"\b(?:CREATE|ALTER|DROP)\s+SCHEMA\b", Options);

        // sp_rename renames in place, which is a delete plus an add.
        private static readonly Regex Rename = new Regex(
            @"\bsp_rename\b", Options);

        // Creating or altering a database changes the visible catalog.
        private static readonly Regex DatabaseOperation = new Regex(
            @"\b(?:CREATE|ALTER|DROP)\s+DATABASE\b", Options);

        // Anything that can change structure. Used to stop an empty result being treated as
        // "nothing to refresh" when the batch clearly did try.
        private static readonly Regex StructuralKeyword = new Regex(
            @"\b(?:CREATE|ALTER|DROP|TRUNCATE|RENAME)\b", Options);

        // EXEC(@sql) and sp_executesql build the statement at runtime, so no scan can see
        // what they create. These must force a full reload.
        private static readonly Regex DynamicExecute = new Regex(
            @"\bEXEC(?:UTE)?\s*(?:\(|\@)|\bsp_executesql\b", Options);

        /// <summary>
        /// Never returns null. An empty set means no change only when the input had no structural
        /// keyword at all; every other uncertain case sets RequiresFullReload.
        /// </summary>
        public static SchemaChangeSet Analyze(string sql)
        {
            SchemaChangeSet set = new SchemaChangeSet();
            if (string.IsNullOrWhiteSpace(sql)) return set;

            // Match object names against code only, so text inside a string or comment such
            // as a quoted identifier in a message cannot be taken for a real object name.
            string code = SqlTextContext.MaskCommentsAndStrings(sql);
            // A batch that is only comments or strings cannot change anything.
            if (string.IsNullOrWhiteSpace(code)) return set;

            bool hasStructuralKeyword = StructuralKeyword.IsMatch(code);
            bool hasRename = Rename.IsMatch(code);
            bool hasDatabaseOp = DatabaseOperation.IsMatch(code);

            // sp_rename and dynamic SQL are checked apart from the keyword scan because they are
            // calls and hold none of those keywords outside their strings.
            if (!hasStructuralKeyword && !hasRename && !hasDatabaseOp && !DynamicExecute.IsMatch(code))
            {
                return set;
            }

            bool hasDatabaseLevelChange =
                SchemaOperation.IsMatch(code) || hasRename || hasDatabaseOp;

            if (hasDatabaseLevelChange)
            {
                set.RequiresFullReload = true;
            }

            // Dynamic SQL can create or drop anything. There is no way to know what, so the
            // only safe answer is to reload everything.
            if (DynamicExecute.IsMatch(code))
            {
                set.RequiresFullReload = true;
            }

            // Targets are still collected after a full reload is forced, so a caller can use them
            // either way.
            foreach (Match m in CreateOrAlterObject.Matches(code))
                AddQualified(set, m.Groups["name"].Value);

            foreach (Match m in AlterTable.Matches(code))
                AddQualified(set, m.Groups["name"].Value);

            foreach (Match m in CreateIndex.Matches(code))
                AddQualified(set, m.Groups["name"].Value);

            foreach (Match m in AlterIndex.Matches(code))
                AddQualified(set, m.Groups["name"].Value);

            foreach (Match m in DropIndex.Matches(code))
                AddQualified(set, m.Groups["name"].Value);

            foreach (Match m in TruncateTable.Matches(code))
                AddQualified(set, m.Groups["name"].Value);

            foreach (Match m in DropObject.Matches(code))
            {
                string list = m.Groups["list"].Value;

                // Anything with a paren is exotic. Do not guess, just reload.
                if (list.IndexOf('(') >= 0)
                {
                    set.RequiresFullReload = true;
                    continue;
                }

                // DROP TABLE dbo.A, dbo.B
                foreach (string item in list.Split(','))
                {
                    string trimmed = item.Trim();
                    if (trimmed.Length == 0) continue;

                    // Stop at anything that is not part of the name, in case a following
                    // clause was caught up.
                    int cut = trimmed.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
                    // cut > 0 because the item is already trimmed, so a cut at 0 cannot occur.
                    if (cut > 0) trimmed = trimmed.Substring(0, cut);

                    // A name the set refuses would leave that drop unrefreshed, so reload instead.
                    if (!AddQualified(set, trimmed))
                    {
                        set.RequiresFullReload = true;
                    }
                }
            }

            // Structural DDL was present but produced no targets at all. Returning an empty
            // set here would mean "no change", which is wrong, and the refresh would silently
            // do nothing. Reload instead.
            if (!set.RequiresFullReload && set.Objects.Count == 0 && set.IgnoredTempTables == 0)
            {
                set.RequiresFullReload = true;
            }

            return set;
        }

        /// <summary>
        /// Adds a qualified name such as "dbo.Employee" to the set.
        ///
        /// Returns false when the name is empty or the set does not take it. The caller uses
        /// that to fall back to a full reload.
        /// </summary>
        private static bool AddQualified(SchemaChangeSet set, string qualifiedName)
        {
            if (string.IsNullOrWhiteSpace(qualifiedName)) return false;

            string[] parts = SplitParts(qualifiedName);
            for (int i = 0; i < parts.Length; i++)
            {
                // Each part is trimmed before unquoting because QualifiedName allows spaces around
                // the dots, as in "dbo . T".
                parts[i] = SchemaChangeSet.Unquote(parts[i].Trim());
            }

            if (parts.Length == 0) return false;

            // With no schema the set must decide what an unqualified name refers to.
            if (parts.Length == 1)
            {
                // An unqualified name goes in with no schema.
                return set.Add(null, parts[0]);
            }

            if (parts.Length == 2)
            {
                return set.Add(parts[0], parts[1]);
            }

            // db.schema.object within the current server. Keep the last two parts.
            set.RequiresFullReload = true;
            return set.Add(parts[parts.Length - 2], parts[parts.Length - 1]);
        }

        // Splits on dots that are not inside brackets or quotes.
        private static string[] SplitParts(string qualifiedName)
        {
            List<string> parts = new List<string>();
            StringBuilder current = new StringBuilder();
            // '\0' means outside any quote; otherwise it holds the closing character to wait for.
            char quote = '\0';

            foreach (char c in qualifiedName)
            {
                // Inside a quoted part, dots are kept as text, so "[a.b].c" splits into "[a.b]"
                // and "c".
                if (quote != '\0')
                {
                    current.Append(c);
                    if (c == quote) quote = '\0';
                    continue;
                }

                if (c == '[' || c == '"')
                {
                    quote = c == '[' ? ']' : c;
                    current.Append(c);
                    continue;
                }

                if (c == '.')
                {
                    parts.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            // A trailing dot leaves nothing to add, so "dbo." yields one part only.
            if (current.Length > 0) parts.Add(current.ToString());

            return parts.ToArray();
        }

        public static bool IsStructuralChange(string sql)
        {
            // Shares Analyze, so any batch that forces a reload also counts as structural here.
            return Analyze(sql).HasChanges;
        }
    }

    /// <summary>
    /// The objects one batch changed, or the verdict that only a full reload is safe.
    /// </summary>
    internal sealed class SchemaChangeSet
    {
        /// <summary>
        /// "schema.name", or the bare name when the batch gave no schema; each object once.
        /// </summary>
        public HashSet<string> Objects { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool RequiresFullReload { get; set; }

        /// <summary>
        /// #temp tables live in tempdb, not in the database's catalog, so they are counted and
        /// left out.
        /// </summary>
        public int IgnoredTempTables { get; private set; }

        public bool HasChanges
        {
            get { return RequiresFullReload || Objects.Count > 0; }
        }

        /// <summary>
        /// Takes one object; a null or blank schema means the name was unqualified. Returns false
        /// for an empty name, which the set cannot refresh.
        /// </summary>
        public bool Add(string schema, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            name = name.Trim();
            if (name[0] == '#')
            {
                IgnoredTempTables++;
                return true;
            }
            Objects.Add(string.IsNullOrWhiteSpace(schema) ? name : schema.Trim() + "." + name);
            return true;
        }

        /// <summary>
        /// Strips one pair of brackets or double quotes from a name part: "[Order]]s]" gives
        /// "Order]s".
        /// </summary>
        public static string Unquote(string namePart)
        {
            return MSSQLTool.Model.SqlTokenizer.Unquote((namePart ?? string.Empty).Trim());
        }
    }
}
