/*
 * Builds a plan of text insertions that put a schema prefix in front of unqualified table names
 * following the FROM, JOIN, UPDATE and INTO keywords. Build tokenizes the text once through
 * SqlDocumentModel and collects CTE names from the whole document before the main walk, so a CTE
 * reference is never prefixed wherever it appears. For each trigger keyword it walks the source
 * list that follows, stepping over dotted parts, an alias and a parenthesised list, and continues
 * after each comma. Each change is a zero-length SqlTextChange at the name's offset, the same form
 * SqlRenameService.Apply writes back.
 */
using System;
using System.Collections.Generic;

namespace MSSQLTool.Model
{
    // Inserts "schema." before every unqualified table name in FROM/JOIN/UPDATE/INSERT INTO.
    internal sealed class SqlQualifyPlan
    {
        /// <summary>
        /// True only when at least one insertion was planned; Error holds the reason otherwise.
        /// </summary>
        public bool Success;
        /// <summary>
        /// Derived from Changes, and 0 if Changes has been set to null.
        /// </summary>
        public int Count { get { return Changes != null ? Changes.Count : 0; } }
        public string Error = string.Empty;
        public string Schema = string.Empty;
        /// <summary>
        /// Offsets refer to the text passed to Build; every entry has Length 0, so applying it
        /// inserts rather than replaces.
        /// </summary>
        public List<SqlTextChange> Changes = new List<SqlTextChange>();
    }

    internal static class SqlQualifyService
    {
        /// <summary>
        /// Names that are never prefixed: empty, temp tables ("#"), variables ("@"), the word
        /// SELECT, and CTE names, matched case-insensitively through the set's comparer.
        /// </summary>
        private static bool SkipsQualification(string name, HashSet<string> cteNames)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (name.StartsWith("#", StringComparison.Ordinal)) return true;
            if (name.StartsWith("@", StringComparison.Ordinal)) return true;
            if (string.Equals(name, "SELECT", StringComparison.OrdinalIgnoreCase)) return true;
            return cteNames.Contains(name);
        }

        public static SqlQualifyPlan Build(string text, string schema)
        {
            var plan = new SqlQualifyPlan();
            // Every early return leaves Success false with Changes empty.
            if (string.IsNullOrEmpty(text)) { plan.Error = "There is no SQL text to qualify."; return plan; }

            // CleanName strips one layer of brackets or double quotes, so "[dbo]" becomes dbo and
            // the inserted prefix is the unquoted "dbo.".
            string cleanedSchema = SqlRenameService.CleanName(schema);
            if (string.IsNullOrEmpty(cleanedSchema)) { plan.Error = "Enter the schema name."; return plan; }
            plan.Schema = cleanedSchema;

            var tokens = SqlDocumentModel.Get(text).Tokens;
            HashSet<string> cteNames = CollectCteNames(tokens);
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (token.Kind != SqlTokenKind.Keyword) continue;
                if (!(token.Is("FROM") || token.Is("JOIN") || token.Is("UPDATE") || token.Is("INTO"))) continue;

                int j = i + 1;
                while (j < tokens.Count)
                {
                    var name = tokens[j];
                    if (name.Kind == SqlTokenKind.Comment) { j++; continue; }
                    // A "(" (a derived table or subquery) or any non-identifier ends this
                    // keyword's source list.
                    if (name.Text == "(" || name.Kind != SqlTokenKind.Identifier) break;

                    string objectName = SqlTokenizer.Unquote(name);
                    var next = NextSignificant(tokens, j);
                    // Only the first part of a name is tested: at "dbo" in "dbo.Orders" the next
                    // token is ".", so nothing is inserted.
                    bool qualified = next != null && next.Text == ".";
                    // A name followed by "(" is a function call such as a table-valued function
                    // and is left alone; after INTO the "(" opens the INSERT column list.
                    if (next != null && next.Text == "(" && !token.Is("INTO")) break;

                    // Inserting at name.Start keeps the original quoting, so "[Orders]" becomes
                    // "dbo.[Orders]".
                    if (!qualified && !SkipsQualification(objectName, cteNames))
                        plan.Changes.Add(new SqlTextChange(name.Start, 0, cleanedSchema + "."));

                    j++;
                    while (j + 1 < tokens.Count && tokens[j].Text == ".") j += 2;  // server.db.object reference

                    // Optional alias, either "AS alias" or a bare alias identifier.
                    if (j < tokens.Count && tokens[j].Is("AS")) j++;
                    // Any identifier after the reference is taken as an alias, as in "FROM Orders
                    // o, Items i".
                    if (j < tokens.Count && tokens[j].Kind == SqlTokenKind.Identifier) j++;
                    // For example the column list in "INSERT INTO Orders (Id, Total)".
                    if (j < tokens.Count && tokens[j].Text == "(")
                    {
                        // skip a parenthesised list that follows the reference
                        int depth = 0;
                        // Depth counting stops after the matching ")"; with no match, j ends at
                        // tokens.Count and the walk ends.
                        for (; j < tokens.Count; j++)
                        {
                            if (tokens[j].Text == "(") depth++;
                            else if (tokens[j].Text == ")") { depth--; if (depth == 0) { j++; break; } }
                        }
                    }

                    if (j < tokens.Count && tokens[j].Text == ",")
                    {
                        // comma-joined source list, e.g. "FROM a, b JOIN c"
                        j++;
                        // The comma has been skipped, so the loop reads the next source in the
                        // list.
                        continue;
                    }
                    break;
                }
            }

            // Finding no insertion counts as a failure, so the caller gets an Error message.
            plan.Success = plan.Changes.Count > 0;
            if (!plan.Success) plan.Error = "No unqualified table reference was found.";
            return plan;
        }

        /// Collects names declared by WITH (cte AS (...), ...). They are treated as CTE names
        /// throughout the whole document.
        private static HashSet<string> CollectCteNames(List<SqlToken> tokens)
        {
            // Case-insensitive, so "cte" and "CTE" are the same name.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < tokens.Count; i++)
            {
                // Every WITH token starts a scan, which reads name, optional column list, AS and
                // body, repeated per comma.
                if (!tokens[i].Is("WITH")) continue;
                for (int j = i + 1; j < tokens.Count; j++)
                {
                    var name = tokens[j];
                    // A non-identifier right after WITH, or after a comma, ends this list.
                    if (name.Kind != SqlTokenKind.Identifier) break;
                    names.Add(SqlTokenizer.Unquote(name));
                    j++;
                    // Skips an optional column list such as "cte (a, b)".
                    if (j < tokens.Count && tokens[j].Text == "(")
                    {
                        int depth = 0;
                        for (; j < tokens.Count; j++)
                        {
                            if (tokens[j].Text == "(") depth++;
                            else if (tokens[j].Text == ")") { depth--; if (depth == 0) { j++; break; } }
                        }
                    }
                    while (j < tokens.Count && !tokens[j].Is("AS")) j++;
                    // No AS before the end means there is no body to skip, so scanning stops.
                    if (j >= tokens.Count) break;
                    j++;
                    // Skips the parenthesised CTE body so names inside it are not taken as CTE
                    // names.
                    if (j < tokens.Count && tokens[j].Text == "(")
                    {
                        int depth = 0;
                        for (; j < tokens.Count; j++)
                        {
                            if (tokens[j].Text == "(") depth++;
                            else if (tokens[j].Text == ")") { depth--; if (depth == 0) { j++; break; } }
                        }
                    }
                    // Stopping on anything but a comma; on a comma the for loop's j++ moves to the
                    // next CTE name.
                    if (j >= tokens.Count || tokens[j].Text != ",") break;
                }
            }
            return names;
        }

        /// <summary>
        /// Returns the first non-comment token after index, or null at the end.
        /// </summary>
        private static SqlToken NextSignificant(List<SqlToken> tokens, int index)
        {
            for (int i = index + 1; i < tokens.Count; i++)
                if (tokens[i].Kind != SqlTokenKind.Comment) return tokens[i];
            return null;
        }
    }
}
