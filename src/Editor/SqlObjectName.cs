/*
 * Reads a dotted SQL object name of up to four parts around a column of a line and splits it into
 * server, database, schema and object. It also decides whether a one- or two-part name refers to a
 * CTE or alias in the statement rather than to a catalogue object. The finder works on the line's
 * token list and fills a SqlObjectName with the unquoted parts and the offsets of the whole name.
 */
using System;
using System.Collections.Generic;
using MSSQLTool.Model;
namespace MSSQLTool.Editor
{
    internal sealed class SqlObjectName
    {
        public string Text { get; set; }

        public string Clean { get; set; }

        public string Name { get; set; }

        public string Schema { get; set; }

        public string Database { get; set; }

        public string Server { get; set; }

        public string Qualifier { get; set; }

        /// <summary>
        /// The start offset of the last part's token, which is where the object name itself begins.
        /// </summary>
        public int MemberStart { get; set; }

        /// <summary>
        /// The index of the token just after the name; it can equal the token count.
        /// </summary>
        public int NextTokenIndex { get; set; }

        public int Start { get; set; }

        public int Length { get; set; }
    }

    internal static class SqlObjectNameFinder
    {
        internal static bool TryFind(string lineText, int column, out SqlObjectName name)
        {
            return TryFind(lineText, column, SqlTokenizer.Tokenize(lineText), out name);
        }

        internal static bool TryFind(string lineText, int column, IList<SqlToken> tokens, out SqlObjectName name, bool allowKeywords = false)
        {
            name = null;
            if (string.IsNullOrEmpty(lineText) || column < 0 || column > lineText.Length) return false;
            var current = TokenIndexAt(tokens, column);
            if (current < 0) return false;
            var token = tokens[current];
            if (token.Kind != SqlTokenKind.Identifier && (!allowKeywords || token.Kind != SqlTokenKind.Keyword)) return false;

            // The walk joins only identifier tokens separated by single dots. A keyword can
            // therefore appear only as the part under the column, and "a..b" is not merged.
            var start = current;
            var end = current;
            while (start >= 2 && IsDot(tokens[start - 1]) && IsIdentifier(tokens[start - 2])) start -= 2;
            while (end + 2 < tokens.Count && IsDot(tokens[end + 1]) && IsIdentifier(tokens[end + 2])) end += 2;

            var parts = new List<string>();
            for (var i = start; i <= end; i += 2) parts.Add(SqlTokenizer.Unquote(tokens[i].Text));
            if (parts.Count == 0 || parts.Count > 4) return false;
            // Example: "srv.db.dbo.Orders" gives Name Orders, Schema dbo, Database db, Server srv
            // and Qualifier "srv.db.dbo". A last part that starts with @ or # is a variable or
            // temporary object and is rejected.
            var objectName = parts[parts.Count - 1];
            if (objectName.Length == 0) return false;
            if (objectName[0] == '@' || objectName[0] == '#') return false;

            var textStart = tokens[start].Start;
            var textEnd = tokens[end].End;
            name = new SqlObjectName
            {
                Text = lineText.Substring(textStart, textEnd - textStart),
                Clean = string.Join(".", parts),
                Name = objectName,
                Schema = parts.Count >= 2 ? parts[parts.Count - 2] : null,
                Database = parts.Count >= 3 ? parts[parts.Count - 3] : null,
                Server = parts.Count == 4 ? parts[0] : null,
                Qualifier = parts.Count > 1 ? string.Join(".", parts.GetRange(0, parts.Count - 1)) : null,
                MemberStart = tokens[end].Start,
                NextTokenIndex = end + 1,
                Start = textStart,
                Length = textEnd - textStart
            };
            return true;
        }

        /// <summary>
        /// A name with a database part is never local. For a two-part name, the schema part must
        /// resolve to an aliased source whose alias equals it and whose start differs from this
        /// name's start, so the alias declaration itself is not counted. A one-part name is local
        /// when it matches a CTE name or such an alias, with case ignored.
        /// </summary>
        internal static bool IsLocalReference(string document, int start, SqlObjectName name)
        {
            if (name == null || name.Database != null) return false;
            var model = SqlDocumentModel.Get(document);
            var statement = model.StatementAt(start);
            if (statement == null) return false;
            var scope = model.ScopeOf(statement);
            if (name.Schema != null)
            {
                var source = scope.Resolve(name.Schema, start);
                return source != null && source.Start != start && source.AliasLength > 0 && string.Equals(source.Alias, name.Schema, StringComparison.OrdinalIgnoreCase);
            }
            if (scope.CteNames.Exists(delegate(string cte) { return string.Equals(cte, name.Name, StringComparison.OrdinalIgnoreCase); })) return true;
            var alias = scope.Resolve(name.Name, start);
            return alias != null && alias.AliasLength > 0 && start != alias.Start && string.Equals(alias.Alias, name.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The column may sit anywhere from a token's start to its end, inclusive, or at the end of
        /// the token before it, so a caret just after a word still finds that word.
        /// </summary>
        private static int TokenIndexAt(IList<SqlToken> tokens, int column)
        {
            if (tokens == null || tokens.Count == 0) return -1;
            var index = SqlTokenizer.IndexAt(tokens, column);
            if (index < tokens.Count && tokens[index].Start <= column && column <= tokens[index].End) return index;
            if (index > 0 && tokens[index - 1].End == column) return index - 1;
            return -1;
        }

        private static bool IsDot(SqlToken token)
        {
            return token != null && token.Kind == SqlTokenKind.Punctuation && token.Text == ".";
        }

        private static bool IsIdentifier(SqlToken token)
        {
            return token != null && token.Kind == SqlTokenKind.Identifier;
        }
    }
}
