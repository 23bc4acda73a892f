/*
 * Checks GridAnalytics profiling of a DataTable: row, null and duplicate counts, and per-column
 * type, distinct count, range, sum, average and top values, for numbers, text, dates, times,
 * offsets and bytes. It also covers the row cap with its text shortening, cancellation, the
 * tab-separated text export and the wrapping column search. Each test runs under the invariant
 * culture, so numbers and dates format with a fixed pattern.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using MSSQLTool.Results;
using Xunit;

namespace MSSQLTool.Tests
{
    public class GridAnalyticsTests : IDisposable
    {
        /// <summary>
        /// The field initialiser runs before the constructor body, so it captures the culture in
        /// effect before the switch to invariant.
        /// </summary>
        private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        public GridAnalyticsTests()
        {
            // The invariant culture makes averages print as 2.4 rather than with a local decimal
            // separator.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }

        private static DataTable Table(params (string Name, Type Type)[] columns)
        {
            var table = new DataTable();
            foreach (var column in columns)
            {
                table.Columns.Add(column.Name, column.Type);
            }

            return table;
        }

        [Fact]
        public void ProfilesNumbersTextNullsDuplicatesAndTopValues()
        {
            DataTable table = Table(("id", typeof(int)), ("name", typeof(string)), ("amount", typeof(decimal)));
            // These extended properties give the display name and SQL type used in place of the
            // DataColumn's own.
            table.Columns["amount"].ExtendedProperties["columnName"] = "Total";
            table.Columns["amount"].ExtendedProperties["sqlType"] = "money";
            table.Rows.Add(1, "a", 10.5m);
            table.Rows.Add(2, "b", DBNull.Value);
            table.Rows.Add(2, "b", DBNull.Value);
            table.Rows.Add(3, DBNull.Value, 4m);
            table.Rows.Add(4, "a", 0.5m);

            GridAnalyticsResult result = GridAnalytics.Analyze(table);

            // Five rows, with no cap, are all sampled. Rows 2 and 3 are identical, giving 1
            // duplicate. 5 × 3 = 15 cells, of which 3 are null: two amounts and one name.
            Assert.Equal((5, 5, false, 3, 1, 15, 3), (result.RowCount, result.SampledRows, result.Truncated, result.ColumnCount, result.DuplicateRows, result.TotalCells, result.NullCells));
            // Ordinal is the 0-based column index the explorer reads it as.
            Assert.Equal(new[] { 0, 1, 2 }, result.Columns.Select(column => column.Ordinal));
            GridColumnInsight id = result.Columns[0], name = result.Columns[1], amount = result.Columns[2];
            // Values 1, 2, 2, 3 and 4 give 4 distinct values, a sum of 12 and an average of 12 / 5
            // = 2.4.
            Assert.Equal(("integer", 5, 0, 4, "1", "4", "12", "2.4", true), (id.DataType, id.NonNull, id.NullCount, id.Distinct, id.Minimum, id.Maximum, id.Sum, id.Average, id.IsNumeric));
            // The value 2 leads with a count of 2. The values seen once follow in ascending order.
            Assert.Equal(new[] { "2:2", "1:1", "3:1", "4:1" }, id.TopValues.Select(pair => pair.Key + ":" + pair.Value));
            Assert.Equal("2 (2)", id.MostCommonText);
            // Text: ordinal min/max seeded by the first value, no sum or average; ties rank by text.
            Assert.Equal(("string", 1, 2, 1, "a", "b", "", "", "a (2)"), (name.DataType, name.NullCount, name.Distinct, name.MaxLength, name.Minimum, name.Maximum, name.Sum, name.Average, name.MostCommonText));
            // Two of the five amounts are null: 2 / 5 is 40 percent.
            Assert.Equal(("Total", "money", 3, 2, 40.0, "40%"), (amount.Name, amount.DataType, amount.NonNull, amount.NullCount, amount.NullPercent, amount.NullPercentText));
            // 10.5 + 4 + 0.5 = 15 over 3 non-null values gives an average of 5.
            Assert.Equal(("0.5", "10.5", "15", "5"), (amount.Minimum, amount.Maximum, amount.Sum, amount.Average));
        }

        [Fact]
        public void DatesGiveARangeWithoutSumAndSkipTheDefaultDate()
        {
            DataTable table = Table(("at", typeof(DateTime)));
            table.Rows.Add(new DateTime(2024, 3, 1, 10, 0, 0));
            table.Rows.Add(new DateTime(2023, 12, 31, 23, 59, 59));
            table.Rows.Add(default(DateTime));

            GridColumnInsight at = GridAnalytics.Analyze(table).Columns[0];

            // The default DateTime still counts towards NonNull and Distinct, but it is kept out
            // of the range, so the minimum is the 2023 value.
            Assert.Equal((true, false, 3, 3, "2023-12-31 23:59:59", "2024-03-01 10:00:00", "", ""), (at.IsTemporal, at.IsNumeric, at.NonNull, at.Distinct, at.Minimum, at.Maximum, at.Sum, at.Average));
        }

        [Fact]
        public void TimesAndOffsetDatesGiveTheRangeTheyHold()
        {
            DataTable table = Table(("time", typeof(TimeSpan)), ("at", typeof(DateTimeOffset)));
            table.Rows.Add(new TimeSpan(17, 30, 0), new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.FromHours(-5)));
            table.Rows.Add(TimeSpan.Zero, new DateTimeOffset(2023, 12, 31, 23, 59, 59, TimeSpan.FromHours(-5)));

            GridAnalyticsResult result = GridAnalytics.Analyze(table);

            // Midnight is the smallest time; an offset value keeps its own clock time.
            Assert.Equal(("00:00:00", "17:30:00"), (result.Columns[0].Minimum, result.Columns[0].Maximum));
            // The offset values show their own clock time, 10:00, not a time moved to another
            // offset.
            Assert.Equal(("2023-12-31 23:59:59", "2024-03-01 10:00:00"), (result.Columns[1].Minimum, result.Columns[1].Maximum));
        }

        [Fact]
        public void BinaryValuesCountByContent()
        {
            DataTable table = Table(("data", typeof(byte[])));
            table.Rows.Add(new byte[] { 1, 2 });
            table.Rows.Add(new byte[] { 1, 2 });
            table.Rows.Add(new byte[] { 3 });
            table.Rows.Add(DBNull.Value);

            GridAnalyticsResult result = GridAnalytics.Analyze(table);
            GridColumnInsight data = result.Columns[0];

            // Equal byte content counts as one value, so {1, 2} twice gives 2 distinct values and
            // a top count of 2. Bytes get no minimum or sum.
            Assert.Equal(("binary", 3, 1, 2, 2, "", ""), (data.DataType, data.NonNull, data.NullCount, data.Distinct, data.MostCommonCount, data.Minimum, data.Sum));
            // Only the two rows with equal bytes are duplicates.
            Assert.Equal(1, result.DuplicateRows);
        }

        [Fact]
        public void RowCapTruncatesLongTextShortensAndCancellationStops()
        {
            DataTable table = Table(("text", typeof(string)));
            string longText = new string('x', 100);
            for (int row = 0; row < 5; row++)
            {
                table.Rows.Add(row < 2 ? longText : "v" + row);
            }

            // A cap of 2 samples only the two long rows, so Truncated is set and NonNull is 2 out
            // of 5 rows.
            GridAnalyticsResult capped = GridAnalytics.Analyze(table, 2);
            Assert.Equal((5, 2, true, 2), (capped.RowCount, capped.SampledRows, capped.Truncated, capped.Columns[0].NonNull));
            // Maximum keeps 79 characters plus an ellipsis, MostCommon keeps 59, and MaxLength
            // still reports the full length of 100.
            Assert.Equal(new string('x', 79) + "…", capped.Columns[0].Maximum);
            Assert.Equal(new string('x', 59) + "…", capped.Columns[0].MostCommon);
            Assert.Equal(100, capped.Columns[0].MaxLength);
            // A cap of zero still scans one row.
            Assert.Equal(1, GridAnalytics.Analyze(table, 0).SampledRows);
            // A token that is already cancelled throws rather than returning a partial result.
            Assert.Throws<OperationCanceledException>(() => GridAnalytics.Analyze(table, 10, new CancellationToken(true)));
            // A null table gives an empty result, not an exception.
            Assert.Equal(0, GridAnalytics.Analyze(null).ColumnCount);
        }

        [Fact]
        public void ToTextWritesOneTabSeparatedLinePerColumn()
        {
            DataTable table = Table(("id", typeof(int)), ("name", typeof(string)));
            table.Rows.Add(7, DBNull.Value);
            table.Rows.Add(7, "b");

            // With localizedHeaders false, the header row is in English whatever the UI culture.
            string text = GridAnalytics.ToText(GridAnalytics.Analyze(table), localizedHeaders: false);

            // id holds 7 and 7, giving 1 distinct value, an average of 7 and a sum of 14. name has
            // one null and one b, and its average and sum columns stay empty.
            Assert.Equal(
                "Column\tType\tNon-null\tNulls\tDistinct\tMin\tMax\tAverage\tSum\tMost common" + Environment.NewLine +
                "id\tinteger\t2\t0\t1\t7\t7\t7\t14\t7 (2)" + Environment.NewLine +
                "name\tstring\t1\t1\t1\tb\tb\t\t\tb (1)" + Environment.NewLine,
                text);
            // A null result exports as the empty string.
            Assert.Equal(string.Empty, GridAnalytics.ToText(null));
        }

        [Fact]
        public void FindColumnMatchesNameOrTypeAndWraps()
        {
            DataTable table = Table(("a", typeof(int)), ("b", typeof(string)), ("c", typeof(int)));
            table.Columns["b"].ExtendedProperties["columnName"] = "Customer";

            // The query is trimmed and matched without regard to case against the display name
            // Customer of column 1.
            Assert.Equal(1, GridAnalytics.FindColumn(table.Columns, " cust ", 0));
            // A start of 3, past the last column, wraps around to column 0, the first integer
            // column.
            Assert.Equal(0, GridAnalytics.FindColumn(table.Columns, "integer", 3));
            // A start of −1 finds column 2, the last integer column, rather than column 0.
            Assert.Equal(2, GridAnalytics.FindColumn(table.Columns, "integer", -1));
            // No match returns −1.
            Assert.Equal(-1, GridAnalytics.FindColumn(table.Columns, "zzz", 0));
        }
    }
}
