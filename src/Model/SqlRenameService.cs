/*
 * Plans and applies a rename of the identifier under the caret, keeping each occurrence's bracket
 * or double-quote style. Build checks the caret token and the new name, picks the search range
 * (the current statement, the whole batch for "@" names, or the document), rejects a new name
 * already present in that range, then records one replacement per matching identifier token.
 * Tokens that are named-parameter labels of an EXEC statement are left out of the rename. Apply
 * writes any list of SqlTextChange back into the text; CleanName, QuoteLike and NeedsQuoting are
 * shared helpers, and CleanName is also used by the schema qualifier.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MSSQLTool.Model
{
    // Renames the object the caret is on within the current statement or whole document,
    // keeping the original identifier quoting (bracketed / double-quoted identifiers stay so).
    internal static class SqlRenameService
    {
        public static SqlRenamePlan Build(string text, int caretOffset, string newName, bool wholeDocument)
        {
            var plan = new SqlRenamePlan { WholeDocument = wholeDocument };
            if (string.IsNullOrEmpty(text)) { plan.Error = "There is no SQL text to rename."; return plan; }

            var model = SqlDocumentModel.Get(text);
            // The token must be an identifier; keywords, literals and punctuation under the caret
            // are rejected.
            var token = SqlTokenizer.TokenAt(model.Tokens, caretOffset, false);
            if (token == null || token.Kind != SqlTokenKind.Identifier)
            { plan.Error = "Place the caret on a table, column, alias or variable name first."; return plan; }

            // Unquote gives the bare name, so "[Order Id]" and Order Id compare as the same name.
            var oldName = SqlTokenizer.Unquote(token);
            if (string.IsNullOrWhiteSpace(oldName) || IsStatementKeyword(token.Text))
            { plan.Error = "Place the caret on a table, column, alias or variable name first."; return plan; }

            var cleanedNew = CleanName(newName);
            if (string.IsNullOrEmpty(cleanedNew)) { plan.Error = "Enter a new name."; return plan; }
            // 128 characters is the SQL Server identifier length limit.
            if (cleanedNew.Length > 128)
                { plan.Error = "The new name is too long (128 characters maximum)."; return plan; }
            // Case-insensitive, so changing only letter case is refused as "the same name".
            if (string.Equals(cleanedNew, oldName, StringComparison.OrdinalIgnoreCase))
                { plan.Error = "The new name is the same as the current name."; return plan; }

            // Defaults to the whole text; only narrowed when wholeDocument is false and a
            // non-empty range is found.
            int rangeStart = 0, rangeEnd = text.Length;
            if (!wholeDocument)
            {
                // Names starting with "@" are variables, which live for a whole batch, so they are
                // renamed across every statement of the caret's batch instead of just one
                // statement.
                SqlStatementRange statement = oldName.StartsWith("@", StringComparison.Ordinal)
                    ? model.Statements.InBatch(caretOffset) : model.StatementAt(caretOffset);
                if (statement != null && statement.End > statement.Start) { rangeStart = statement.Start; rangeEnd = statement.End; }
            }

            // Conflict check: any identifier in range equal to the new name, and not also equal to
            // the old one, aborts, so renaming Id to Name fails if Name already appears there.
            foreach (var check in model.Tokens)
            {
                if (check.Kind == SqlTokenKind.Identifier && check.Start >= rangeStart && check.Start < rangeEnd
                    && string.Equals(SqlTokenizer.Unquote(check), cleanedNew, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(SqlTokenizer.Unquote(check), oldName, StringComparison.OrdinalIgnoreCase))
                { plan.Error = "The name \"" + cleanedNew + "\" is already used in this scope."; return plan; }
            }

            // Positions of EXEC named-parameter labels in range, excluded from the rename below.
            var execParamPositions = ExecParameterNamePositions(model, rangeStart, rangeEnd);

            var seenPositions = new HashSet<int>();
            foreach (var check in model.Tokens)
            {
                if (check.Kind != SqlTokenKind.Identifier || check.Start < rangeStart || check.Start >= rangeEnd) continue;
                if (!string.Equals(SqlTokenizer.Unquote(check), oldName, StringComparison.OrdinalIgnoreCase)) continue;
                if (execParamPositions.Contains(check.Start)) continue;     // EXEC argument label, not an object reference
                // Guards against planning two changes at the same offset.
                if (!seenPositions.Add(check.Start)) continue;              // already planned for this occurrence
                // The replacement spans the whole token, quotes included: "[Order Id]" renamed to
                // OrderKey becomes "[OrderKey]", and a bare token gets brackets only when
                // QuoteLike requires them.
                plan.Changes.Add(new SqlTextChange(check.Start, check.Length, QuoteLike(check.Text, cleanedNew)));
            }

            if (plan.Changes.Count == 0) { plan.Error = "No reference to \"" + oldName + "\" was found in this scope."; return plan; }

            plan.Success = true;
            plan.OldName = oldName;
            plan.NewName = cleanedNew;
            return plan;
        }

        /// Token start positions of EXEC parameter-name labels within [start,end): an "@" identifier
        /// that is followed by "=" and comes after the procedure name of an EXEC statement.
        /// Named EXEC parameters must not be changed by a column/table rename.
        private static HashSet<int> ExecParameterNamePositions(SqlDocumentModel model, int start, int end)
        {
            // Returns an empty set when the model, its tokens or its statement index is missing.
            var positions = new HashSet<int>();
            if (model == null || model.Tokens == null || model.Statements == null) return positions;
            var tokens = model.Tokens;
            foreach (var statement in model.Statements.Statements)
            {
                // Skips statements that do not overlap [start,end).
                if (statement.End <= start || statement.Start >= end) continue;
                // FirstToken and LastToken are clamped into the token list's bounds.
                int firstToken = Math.Max(0, statement.FirstToken), lastToken = Math.Min(statement.LastToken, tokens.Count - 1);
                int i = firstToken;
                while (i <= lastToken && tokens[i].Kind == SqlTokenKind.Comment) i++;
                // Only statements whose first non-comment token is EXEC or EXECUTE are scanned.
                if (i > lastToken || !IsExecKeyword(tokens[i])) continue;
                bool afterProcedureName = false;
                for (int j = i + 1; j <= lastToken; j++)
                {
                    var token = tokens[j];
                    // Only identifiers affect the state; punctuation, keywords and literals are
                    // stepped over.
                    if (token.Kind != SqlTokenKind.Identifier) continue;
                    if (token.Text == null || !token.Text.StartsWith("@", StringComparison.Ordinal))
                    {
                        // A non-"@" identifier is taken to be (part of) the procedure name.
                        afterProcedureName = true;
                        continue;
                    }
                    int n = j + 1;
                    while (n <= lastToken && tokens[n].Kind == SqlTokenKind.Comment) n++;
                    // In "EXEC @rc = dbo.p @Id = @Id", @rc comes before the procedure name and is
                    // not recorded, the first @Id is followed by "=" after p and is recorded, and
                    // the second @Id is not followed by "=" and stays renameable.
                    bool isParameterName = n <= lastToken && tokens[n].Text == "=";
                    if (!isParameterName) afterProcedureName = true;
                    else if (afterProcedureName) positions.Add(token.Start);
                }
            }
            return positions;
        }

        private static bool IsExecKeyword(SqlToken token)
        {
            if (token == null || token.Kind != SqlTokenKind.Keyword) return false;
            return string.Equals(token.Text, "EXEC", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token.Text, "EXECUTE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects names that are empty after CleanName or that contain brackets, quotes, a
        /// semicolon or a line break.
        /// </summary>
        public static bool IsValidName(string name)
        {
            var cleaned = CleanName(name);
            if (string.IsNullOrEmpty(cleaned)) return false;
            foreach (var ch in cleaned)
            {
                if (ch == '[' || ch == ']' || ch == '"' || ch == '\'' || ch == ';' || ch == '\r' || ch == '\n') return false;
            }
            return true;
        }

        /// <summary>
        /// Trims, removes one enclosing pair of brackets or double quotes and un-doubles the
        /// escaped closer: "[a]]b]" becomes a]b.
        /// </summary>
        public static string CleanName(string name)
        {
            if (name == null) return string.Empty;
            string cleaned = name.Trim();
            if (cleaned.Length >= 2 && cleaned[0] == '[' && cleaned[cleaned.Length - 1] == ']')
                cleaned = cleaned.Substring(1, cleaned.Length - 2).Replace("]]", "]");
            else if (cleaned.Length >= 2 && cleaned[0] == '"' && cleaned[cleaned.Length - 1] == '"')
                cleaned = cleaned.Substring(1, cleaned.Length - 2).Replace("\"\"", "\"");
            // Trimmed again so "[ x ]" becomes x.
            return cleaned.Trim();
        }

        private static bool IsStatementKeyword(string value) => SqlTokenizer.IsKeyword(value);

        /// <summary>
        /// Keeps the original token's quoting style; a bare token gets brackets only when the new
        /// name needs quoting or is a keyword, e.g. Order Date becomes "[Order Date]".
        /// </summary>
        internal static string QuoteLike(string originalToken, string name)
        {
            string original = originalToken ?? string.Empty;
            if (original.StartsWith("[", StringComparison.Ordinal))
                return "[" + name.Replace("]", "]]") + "]";
            if (original.StartsWith("\"", StringComparison.Ordinal))
                return "\"" + name.Replace("\"", "\"\"") + "\"";
            if (NeedsQuoting(name) || IsStatementKeyword(name))
                return "[" + name.Replace("]", "]]") + "]";
            return name;
        }

        /// True when a name is empty, does not start with a letter, '_', '@', '#' or '$',
        /// or contains a character other than a letter, digit, '_', '@', '#' or '$'.
        internal static bool NeedsQuoting(string name)
        {
            // Underscore, "@", "#" and "$" are accepted alongside letters and digits; any other
            // character, including a space, forces quoting.
            if (string.IsNullOrEmpty(name)) return true;
            char first = name[0];
            if (!char.IsLetter(first) && first != '_' && first != '@' && first != '#' && first != '$') return true;
            foreach (var ch in name)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '@' && ch != '#' && ch != '$') return true;
            }
            return false;
        }

        /// <summary>
        /// Returns text unchanged when there is nothing to do.
        /// </summary>
        internal static string Apply(string text, IList<SqlTextChange> changes)
        {
            if (string.IsNullOrEmpty(text) || changes == null || changes.Count == 0) return text;
            // Works on a copy so the caller's list order is untouched.
            var sorted = new List<SqlTextChange>(changes);
            // Sorted by descending Start so each edit happens to the right of all remaining ones,
            // keeping their offsets valid.
            sorted.Sort((left, right) => right.Start.CompareTo(left.Start));
            var builder = new StringBuilder(text);
            foreach (var change in sorted)
            {
                // Changes that fall outside the current text are skipped instead of throwing.
                if (change.Start < 0 || change.Start + change.Length > builder.Length) continue;
                builder.Remove(change.Start, change.Length);
                builder.Insert(change.Start, change.Text);
            }
            return builder.ToString();
        }
    }
}
