/*
 * Tests the editor's metadata features against a small in-memory snapshot of two tables: star
 * expansion in SELECT lists, hover text for column references, object preview text, turning
 * catalog result sets into a snapshot, and merging a targeted refresh after schema changes.
 * Snapshot() builds a new object graph on every call, so no test can see another's changes.
 * Reference finds the object name at a text position, resolves the scope of the statement around
 * that position from the parsed document model, and asks the preview service for hover text. Line
 * breaks are normalised to "\n" so expectations stay platform-neutral.
 */
using System;
using System.Data;
using System.Linq;
using MSSQLTool.Completion;
using MSSQLTool.Editor;
using MSSQLTool.Model;
using Xunit;

namespace MSSQLTool.Tests
{
    public class MetadataTests
    {
        /// <summary>
        /// Orders has three columns and Customers two; both have an Id, which makes an unqualified
        /// Id ambiguous in a join, and Customers.Order needs brackets when written back into SQL.
        /// </summary>
        private static MetadataSnapshot Snapshot()
        {
            var snapshot = new MetadataSnapshot();
            var orders = new DatabaseObjectMetadata { Schema = "dbo", Name = "Orders", Kind = CompletionItemKind.Table };
            orders.Columns.Add(new ColumnMetadata { Name = "Id", DataType = "int", Ordinal = 1 });
            orders.Columns.Add(new ColumnMetadata { Name = "CustomerId", DataType = "int", Ordinal = 2 });
            // Precision, scale and Description feed the hover test's "decimal(10,2)" line and its
            // trailing description line.
            orders.Columns.Add(new ColumnMetadata { Name = "Total", DataType = "decimal", Precision = 10, Scale = 2, Ordinal = 3, Description = "Gross amount" });
            var customers = new DatabaseObjectMetadata { Schema = "dbo", Name = "Customers", Kind = CompletionItemKind.Table };
            customers.Columns.Add(new ColumnMetadata { Name = "Id", DataType = "int", Ordinal = 1 });
            // MaxLength 100 is shown as nvarchar(50) by the preview test, and IsNullable true
            // gives its "NULL" suffix; columns without IsNullable display as NOT NULL.
            customers.Columns.Add(new ColumnMetadata { Name = "Order", DataType = "nvarchar", MaxLength = 100, IsNullable = true, Ordinal = 2 });
            snapshot.Objects.Add(orders);
            snapshot.Objects.Add(customers);
            return snapshot;
        }

        /// <summary>
        /// The caret is a character offset: 7 sits just before the star or the "c." qualifier, 8
        /// just after the star on the multi-line case, and 13 just before the star inside COUNT(*).
        /// A qualified star expands only that alias's columns. An unknown table in scope or an
        /// aggregate's star must leave the text alone.
        /// </summary>
        [Theory]
        [InlineData("SELECT * FROM dbo.Orders o JOIN dbo.Customers c ON c.Id = o.CustomerId", 7,
            "SELECT o.Id, o.CustomerId, o.Total, c.Id, c.[Order] FROM dbo.Orders o JOIN dbo.Customers c ON c.Id = o.CustomerId")]
        [InlineData("SELECT c.* FROM dbo.Orders o JOIN dbo.Customers c ON c.Id = o.CustomerId", 7,
            "SELECT c.Id, c.[Order] FROM dbo.Orders o JOIN dbo.Customers c ON c.Id = o.CustomerId")]
        [InlineData("SELECT *\nFROM Orders WHERE Id = 1", 8, "SELECT Id, CustomerId, Total\nFROM Orders WHERE Id = 1")]
        [InlineData("SELECT * FROM dbo.Orders o JOIN dbo.Missing m ON m.Id = o.Id", 7, null)]
        [InlineData("SELECT COUNT(*) FROM dbo.Orders", 13, null)]
        public void StarExpandsToTheColumnsOfTheTablesInScope(string sql, int caret, string expected)
        {
            var host = new StringEditorHost(sql) { Caret = caret };

            bool expanded = AsteriskExpansionService.TryExpand(host, Snapshot());

            // A null expectation means TryExpand returns false and the host text is exactly the
            // input; otherwise it returns true and the text is replaced.
            Assert.Equal(expected != null, expanded);
            Assert.Equal(expected ?? sql, host.Text);
        }

        private static string Reference(string sql, string at, int offset = 0)
        {
            int position = sql.IndexOf(at, StringComparison.Ordinal) + offset;
            SqlDocumentModel model = SqlDocumentModel.Get(sql);
            Assert.True(SqlObjectNameFinder.TryFind(sql, position, model.Tokens, out SqlObjectName name, true));
            // The scope comes from the statement that contains the position, so CTEs and aliases
            // of that statement are visible to the lookup.
            return SqlObjectPreviewService.BuildReferenceText(model.ScopeOf(model.StatementAt(position)), name, position, Snapshot())?.Replace(Environment.NewLine, "\n");
        }

        [Fact]
        public void HoverDescribesAliasesCtesDerivedColumnsAndAmbiguity()
        {
            string join = "SELECT o.Total, Id FROM dbo.Orders o JOIN dbo.Customers c ON c.Id = o.CustomerId";
            // "Total" first occurs inside "o.Total", so this hovers the column part and gets type,
            // nullability, source table and description.
            Assert.Equal("Column  Total  decimal(10,2) NOT NULL\nSource  dbo.Orders\nGross amount", Reference(join, "Total"));
            // Hovering the alias part of "o.Total" describes only what the alias stands for.
            Assert.Equal("Source  dbo.Orders", Reference(join, "o.Total"));
            // "Id FROM" hits the unqualified Id, which both joined tables have, so every candidate
            // table is listed.
            Assert.Equal("Ambiguous column  Id\ndbo.Orders\ndbo.Customers", Reference(join, "Id FROM"));

            string cte = "WITH recent AS (SELECT Id FROM dbo.Orders) SELECT r.Id FROM recent r";
            Assert.Equal("Source  CTE  recent", Reference(cte, "r.Id"));
            // The CTE is found even when it is not the first in the WITH list.
            string ctes = "WITH a AS (SELECT 1 x), recent AS (SELECT Id FROM dbo.Orders) SELECT r.Id FROM recent r";
            Assert.Equal("Source  CTE  recent", Reference(ctes, "r.Id"));
            string derived = "SELECT d.Id FROM (SELECT Id FROM dbo.Orders) d";
            // A derived table's column has no catalog type, so only its name and the derived table
            // alias are shown.
            Assert.Equal("Column  Id\nSource  Derived table  d", Reference(derived, "d.Id", 2));
        }

        /// <summary>
        /// WithMetadata copies columns from the snapshot object into a catalog preview that has
        /// none. A preview that carries a Definition keeps Columns null, and BuildText returns null
        /// when the preview holds nothing but a name.
        /// </summary>
        [Fact]
        public void PreviewTextFallsBackToSnapshotColumns()
        {
            var catalog = new SqlObjectPreview { KindLabel = "Table", QualifiedName = "dbo.Customers" };
            SqlObjectPreview preview = SqlObjectPreviewService.WithMetadata(catalog, Snapshot().Objects[1]);

            Assert.Equal("Table  dbo.Customers\n\nColumns:\nId  int NOT NULL\nOrder  nvarchar(50) NULL",
                SqlObjectPreviewService.BuildText(preview).Replace(Environment.NewLine, "\n"));
            Assert.Null(SqlObjectPreviewService.WithMetadata(new SqlObjectPreview { Definition = "CREATE VIEW v AS SELECT 1" }, Snapshot().Objects[1]).Columns);
            Assert.Null(SqlObjectPreviewService.BuildText(new SqlObjectPreview { QualifiedName = "dbo.Empty" }));
        }

        /// <summary>
        /// The DataSet's tables are read in order as successive result sets: objects, columns,
        /// parameters, databases, linked servers, then the compatibility level. Their order here
        /// must match what ReadSnapshot expects.
        /// </summary>
        [Fact]
        public void CatalogRowsBecomeASnapshot()
        {
            var rows = new DataSet();
            DataTable objects = rows.Tables.Add();
            objects.Columns.Add("object_id", typeof(int)); objects.Columns.Add("schema"); objects.Columns.Add("name"); objects.Columns.Add("type"); objects.Columns.Add("description");
            objects.Rows.Add(1, "dbo", "Orders", "U ", "Sales orders");
            objects.Rows.Add(2, "dbo", "GetOrder", "P ", DBNull.Value);
            objects.Rows.Add(3, "dbo", "Totals", "IF", DBNull.Value);
            DataTable columns = rows.Tables.Add();
            // The typed column lists mirror catalog views, so smallint, tinyint and bit values
            // arrive as short, byte and bool.
            foreach (var (name, type) in new[] { ("object_id", typeof(int)), ("name", typeof(string)), ("type", typeof(string)), ("max_length", typeof(short)), ("precision", typeof(byte)), ("scale", typeof(byte)), ("is_nullable", typeof(bool)), ("column_id", typeof(int)), ("description", typeof(string)) })
                columns.Columns.Add(name, type);
            columns.Rows.Add(1, "Code", "nvarchar", (short)20, (byte)0, (byte)0, true, 1, DBNull.Value);
            columns.Rows.Add(3, "Sum", "decimal", (short)9, (byte)18, (byte)2, false, 1, "total");
            // Object 9 has no object row, so this column is expected to be dropped rather than
            // attached to anything.
            columns.Rows.Add(9, "Orphan", "int", (short)4, (byte)10, (byte)0, false, 1, DBNull.Value);
            DataTable parameters = rows.Tables.Add();
            foreach (var (name, type) in new[] { ("object_id", typeof(int)), ("name", typeof(string)), ("type", typeof(string)), ("max_length", typeof(short)), ("precision", typeof(byte)), ("scale", typeof(byte)), ("is_output", typeof(bool)), ("has_default", typeof(bool)), ("parameter_id", typeof(int)) })
                parameters.Columns.Add(name, type);
            parameters.Rows.Add(2, "@id", "int", (short)4, (byte)10, (byte)0, false, true, 1);
            rows.Tables.Add().Columns.Add("name"); rows.Tables[3].Rows.Add("master"); rows.Tables[3].Rows.Add("Sales");
            rows.Tables.Add().Columns.Add("name"); rows.Tables[4].Rows.Add("REMOTE");
            rows.Tables.Add().Columns.Add("level", typeof(byte)); rows.Tables[5].Rows.Add((byte)160);

            // ReadSnapshot consumes one DataTableReader that moves through all six tables in turn.
            MetadataSnapshot snapshot = SqlMetadataCache.ReadSnapshot(rows.CreateDataReader());

            // Type codes map as "U " to Table, "P " to Procedure and "IF" to Function. Orders
            // shows nvarchar(10) from max_length 20, and the procedure lists no columns.
            Assert.Equal(new[] { "dbo.Orders Table nvarchar(10)", "dbo.GetOrder Procedure ", "dbo.Totals Function decimal(18,2)" },
                snapshot.Objects.Select(o => o.QualifiedName + " " + o.Kind + " " + string.Join(",", o.Columns.Select(c => c.TypeDisplay))));
            Assert.Equal("dbo.GetOrder @id int default", string.Join("", snapshot.Parameters.Select(p => p.ObjectName + " " + p.Name + " " + p.TypeDisplay + (p.HasDefaultValue ? " default" : ""))));
            Assert.Equal(new[] { "master", "Sales" }, snapshot.Databases);
            Assert.Equal(new[] { "REMOTE" }, snapshot.LinkedServers);
            Assert.Equal(160, snapshot.CompatibilityLevel);
            // The index lookup uses a lower-case name, so ObjectMatches must match "dbo.totals" to
            // "dbo.Totals".
            Assert.NotNull(snapshot.GetIndex().Find("dbo.totals", (o, t) => SqlCompletionAnalyzer.ObjectMatches(o.QualifiedName, t)));
        }

        [Fact]
        public void TargetedRefreshReplacesOnlyTheChangedObjects()
        {
            MetadataSnapshot previous = Snapshot();
            var loaded = new MetadataSnapshot();
            loaded.Objects.Add(new DatabaseObjectMetadata { Schema = "dbo", Name = "Invoices", Kind = CompletionItemKind.Table });
            // An unqualified DROP of Customers and a CREATE of dbo.Invoices are targeted changes,
            // so no full reload is needed.
            SchemaChangeSet changes = SchemaChangeAnalyzer.Analyze("DROP TABLE Customers; CREATE TABLE dbo.Invoices (Id int)");
            Assert.False(changes.RequiresFullReload);

            MetadataSnapshot merged = SqlMetadataCache.MergeTargeted(previous, loaded, changes);

            // Customers is removed, Orders is kept from the previous snapshot, and Invoices comes
            // from the loaded one, appended after the kept objects.
            Assert.Equal(new[] { "dbo.Orders", "dbo.Invoices" }, merged.Objects.Select(o => o.QualifiedName));
        }
    }
}
