/*
 * Profiles the columns of an in-memory DataTable and formats the profile as tab-separated text.
 * Analyze makes three passes: it sets up per-column state, walks up to rowCap rows while updating
 * per-column arrays and a set of row signatures, and then turns those arrays into
 * GridColumnInsight values on a GridAnalyticsResult. DisplayName and FriendlyTypeName supply the
 * names and types used both in the profile and by FindColumn's wrap-around search. ToText renders
 * a finished result, one line per column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;

namespace MSSQLTool.Results
{
    /// <summary>
    /// Statistics for one column. Minimum and Maximum hold ordinal-compared text for text columns,
    /// formatted numbers for numeric columns, and formatted dates or times for temporal columns.
    /// For other kinds they stay empty.
    /// </summary>
    internal sealed class GridColumnInsight
    {
        public int Ordinal { get; set; }
        public string Name { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public int NonNull { get; set; }
        public int NullCount { get; set; }
        public int Distinct { get; set; }
        public int MaxLength { get; set; }
        public string Minimum { get; set; } = string.Empty;
        public string Maximum { get; set; } = string.Empty;
        public string Average { get; set; } = string.Empty;
        public string Sum { get; set; } = string.Empty;
        public string MostCommon { get; set; } = string.Empty;
        public int MostCommonCount { get; set; }
        public bool IsNumeric { get; set; }
        public bool IsTemporal { get; set; }
        public List<KeyValuePair<string, int>> TopValues { get; set; } = new List<KeyValuePair<string, int>>();

        /// <summary>
        /// Percent of scanned cells in this column that were null, rounded to one decimal. For
        /// example, 3 nulls and 5 non-null values give 3 * 100.0 / 8 = 37.5. A column with no
        /// scanned cells returns 0 rather than dividing by zero.
        /// </summary>
        public double NullPercent => (NonNull + NullCount) == 0 ? 0 :
            Math.Round(NullCount * 100.0 / (NonNull + NullCount), 1);

        /// <summary>
        /// The "0.#" format drops a trailing zero, so 37.5 prints as "37.5%" and 0 prints as "0%".
        /// </summary>
        public string NullPercentText => NullPercent.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "%";
        /// <summary>
        /// Empty when no value was counted, so a column with only nulls shows nothing instead of "
        /// (0)".
        /// </summary>
        public string MostCommonText => MostCommonCount <= 0 ? string.Empty :
            MostCommon + " (" + MostCommonCount.ToString(System.Globalization.CultureInfo.CurrentCulture) + ")";
    }

    /// <summary>
    /// Table-wide totals from one Analyze call. Every count except RowCount covers only the scanned
    /// rows.
    /// </summary>
    internal sealed class GridAnalyticsResult
    {
        public int RowCount { get; set; }
        public int SampledRows { get; set; }
        public int ColumnCount { get; set; }
        public int DuplicateRows { get; set; }
        public int NullCells { get; set; }
        public int TotalCells { get; set; }
        public bool Truncated { get; set; }
        public List<GridColumnInsight> Columns { get; set; } = new List<GridColumnInsight>();

        /// <summary>
        /// Share of null cells over all scanned cells, rounded like NullPercent. It is 0 for an
        /// empty or column-less table.
        /// </summary>
        public double NullCellPercent => TotalCells == 0 ? 0 : Math.Round(NullCells * 100.0 / TotalCells, 1);
    }

    /// <summary>
    /// Pure in-memory column statistics for a result <see cref="DataTable"/>: null counts, distinct
    /// counts, numeric min/max/avg/sum, temporal range, length and a small top-values sample — the
    /// quick "what is in this column" profile, with no database round-trip. Distinct sets are capped so
    /// a large grid costs bounded memory.
    /// </summary>
    internal static class GridAnalytics
    {
        /// <summary>
        /// Default number of rows scanned. It equals the top-value key cap inside Analyze, so under
        /// the default cap that frequency cap is never reached.
        /// </summary>
        public const int DefaultRowCap = 20000;

        // A time of day (TimeSpan) is ranged as this date plus the time, so midnight is no default
        // date and a day count still orders.
        private static readonly DateTime TimeBase = new DateTime(2000, 1, 1);

        /// <summary>
        /// Convenience overload that cannot be cancelled.
        /// </summary>
        public static GridAnalyticsResult Analyze(DataTable table, int rowCap = DefaultRowCap) => Analyze(table, rowCap, CancellationToken.None);

        /// <summary>
        /// Computes the column profile and duplicate count from an in-memory table. Work is capped by
        /// <paramref name="rowCap"/> rows so a huge result set remains responsive.
        /// </summary>
        public static GridAnalyticsResult Analyze(DataTable table, int rowCap, CancellationToken cancellationToken)
        {
            var result = new GridAnalyticsResult();
            // A null table yields a result with all counts zero and no columns.
            if (table == null) return result;

            int width = table.Columns.Count;
            result.ColumnCount = width;
            result.RowCount = table.Rows.Count;

            // A cap of zero or less is raised to 1. With 30000 rows and a cap of 20000, 20000 rows
            // are scanned and Truncated is true. With 0 rows, scanned is 0 and Truncated is false.
            int cap = Math.Max(1, rowCap);
            int scanned = Math.Min(table.Rows.Count, cap);
            result.SampledRows = scanned;
            result.Truncated = table.Rows.Count > scanned;

            // Parallel per-column arrays indexed by column ordinal. The numeric and date arrays
            // are only filled for columns of the matching kind.
            var insights = new GridColumnInsight[width];
            var distinctPerColumn = new HashSet<object>[width];
            var frequencyPerColumn = new Dictionary<object, int>[width];
            var sums = new decimal[width];
            var numericCounts = new int[width];
            decimal?[] minimums = new decimal?[width];
            decimal?[] maximums = new decimal?[width];
            DateTime?[] minimumDates = new DateTime?[width];
            DateTime?[] maximumDates = new DateTime?[width];
            var columnKind = new ColumnKind[width];

            // Holds one text signature per scanned row, so identical rows collapse into one entry.
            var rowSignatures = new HashSet<string>(StringComparer.Ordinal);
            var rowBuilder = new StringBuilder(Math.Max(64, width * 8));

            for (int column = 0; column < width; column++)
            {
                DataColumn dataColumn = table.Columns[column];
                insights[column] = new GridColumnInsight
                {
                    Ordinal = column,
                    Name = DisplayName(dataColumn),
                    DataType = FriendlyTypeName(dataColumn)
                };
                // The kind is decided once per column from its declared DataType, not from each
                // value, so every value in a column takes the same branch below.
                columnKind[column] = KindOf(dataColumn.DataType);
                insights[column].IsNumeric = columnKind[column] == ColumnKind.Number;
                insights[column].IsTemporal = columnKind[column] == ColumnKind.Temporal;
                distinctPerColumn[column] = new HashSet<object>();
                frequencyPerColumn[column] = new Dictionary<object, int>();
            }

            for (int row = 0; row < scanned; row++)
            {
                // Checks for cancellation on rows 0, 1024, 2048 and so on. This keeps the check
                // cheap while still letting a long scan stop.
                if ((row & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                DataRow record = table.Rows[row];
                // Clears the builder so each row's signature starts empty.
                rowBuilder.Length = 0;

                for (int column = 0; column < width; column++)
                {
                    object? value = record[column];
                    bool isNull = value == null || value == DBNull.Value;
                    GridColumnInsight insight = insights[column];
                    result.TotalCells++;

                    if (isNull)
                    {
                        insight.NullCount++;
                        result.NullCells++;
                        rowBuilder.Append('\u0001');
                        rowBuilder.Append('\u0002');
                        continue;
                    }

                    insight.NonNull++;
                    // Byte arrays go into the signature as their content key, not their type name,
                    // so equal binary contents match. Other values use invariant text so the
                    // signature does not depend on the current culture.
                    rowBuilder.Append(Convert.ToString(value is byte[] bytes ? BinaryKey(bytes) : value, System.Globalization.CultureInfo.InvariantCulture));
                    rowBuilder.Append('\u0002');

                    ColumnKind kind = columnKind[column];
                    if (kind == ColumnKind.Text)
                    {
                        // Covers string and char columns; a char is turned into one-character
                        // text.
                        string text = value as string ?? Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                        if (text.Length > insight.MaxLength) insight.MaxLength = text.Length;
                        // NonNull == 1 means this is the column's first non-null value, which
                        // seeds both bounds whatever the initial empty strings hold. Ordinal
                        // comparison ranks by character code, so "B" sorts before "a".
                        if (insight.NonNull == 1 || string.CompareOrdinal(text, insight.Minimum) < 0) insight.Minimum = text;
                        if (insight.NonNull == 1 || string.CompareOrdinal(text, insight.Maximum) > 0) insight.Maximum = text;
                    }
                    else if (kind == ColumnKind.Number)
                    {
                        decimal number = 0;
                        bool converted = false;
                        try
                        {
                            // Convert.ToDecimal throws for values a decimal cannot hold, such as a
                            // double NaN, an infinity or a very large magnitude. Such values are
                            // left out of the sum, count and range but still count as non-null and
                            // in the distinct and frequency tallies.
                            number = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
                            converted = true;
                        }
                        catch
                        {
                        }

                        if (converted)
                        {
                            // Sum and count together give the average after the scan. Only
                            // converted values take part.
                            sums[column] += number;
                            numericCounts[column]++;
                            if (!minimums[column].HasValue || number < minimums[column].Value) minimums[column] = number;
                            if (!maximums[column].HasValue || number > maximums[column].Value) maximums[column] = number;
                        }
                    }
                    else if (kind == ColumnKind.Temporal)
                    {
                        DateTime timestamp;
                        // A DateTime equal to default, which is 0001-01-01 00:00, is sent through
                        // the parse path. That parse also yields default, so the value never
                        // reaches the range. A DateTimeOffset keeps its own clock time and a
                        // TimeSpan counts from TimeBase; other values are parsed from their
                        // invariant text, and any that fail to parse are left out of the range too.
                        if (value is DateTimeOffset offset) timestamp = offset.DateTime;
                        else if (value is TimeSpan span) timestamp = TimeBase + span;
                        else if (!(value is DateTime directDate && directDate != default))
                        {
                            DateTime.TryParse(
                                Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None,
                                out timestamp);
                        }
                        else
                        {
                            timestamp = directDate;
                        }

                        // Values that ended as default, from a failed or default parse, never
                        // enter the range.
                        if (timestamp != default)
                        {
                            if (!minimumDates[column].HasValue || timestamp < minimumDates[column].Value) minimumDates[column] = timestamp;
                            if (!maximumDates[column].HasValue || timestamp > maximumDates[column].Value) maximumDates[column] = timestamp;
                        }
                    }

                    // Binary values are replaced by their content key so equal contents count as
                    // one distinct value and share one frequency entry.
                    object? normalized = kind == ColumnKind.Binary ? BinaryKey((byte[])value) : value;
                    if (normalized == null) continue;

                    const int DistinctTrackingCap = 50000;
                    const int TopValueCap = 20000;

                    // The distinct set stops growing at 50000 entries. Beyond that, Distinct
                    // reports 50000 rather than the true count, and memory stays bounded.
                    if (distinctPerColumn[column].Count < DistinctTrackingCap)
                        distinctPerColumn[column].Add(normalized);

                    var frequency = frequencyPerColumn[column];
                    // Once 20000 keys are tracked, only values already seen keep counting. New
                    // values are dropped, which can leave top values incomplete on very varied
                    // columns.
                    if (frequency.Count < TopValueCap || frequency.ContainsKey(normalized))
                    {
                        frequency.TryGetValue(normalized, out int seen);
                        frequency[normalized] = seen + 1;
                    }
                }

                rowSignatures.Add(rowBuilder.ToString());
            }

            // Each row whose signature matched an earlier row adds one. For example, 5 rows of
            // which 3 are identical give 3 signatures and 2 duplicates.
            result.DuplicateRows = Math.Max(0, scanned - rowSignatures.Count);

            for (int column = 0; column < width; column++)
            {
                GridColumnInsight insight = insights[column];
                // Reflects the cap applied during the scan.
                insight.Distinct = distinctPerColumn[column].Count;

                var frequency = frequencyPerColumn[column];
                if (frequency.Count > 0)
                {
                    // Highest count first; ties are broken by the ordinal order of the value text
                    // so the result is repeatable. At most 10 entries are kept.
                    List<KeyValuePair<object, int>> ordered = frequency
                        .OrderByDescending(pair => pair.Value)
                        .ThenBy(pair => Convert.ToString(pair.Key, System.Globalization.CultureInfo.CurrentCulture), StringComparer.Ordinal)
                        .Take(10)
                        .ToList();

                    // Each value's text is cut to 120 characters for the list, while MostCommon is
                    // cut to 60.
                    insight.TopValues = ordered
                        .Select(pair => new KeyValuePair<string, int>(Shorten(Convert.ToString(pair.Key, System.Globalization.CultureInfo.CurrentCulture), 120), pair.Value))
                        .ToList();
                    insight.MostCommon = Shorten(
                        Convert.ToString(ordered[0].Key, System.Globalization.CultureInfo.CurrentCulture),
                        60);
                    insight.MostCommonCount = ordered[0].Value;
                }

                if (numericCounts[column] > 0)
                {
                    // Up to four decimals and no trailing zeros. For example, a sum of 10 over 3
                    // values shows Sum "10" and Average "3.3333".
                    insight.Sum = sums[column].ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
                    insight.Average = (sums[column] / numericCounts[column]).ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
                    // The non-null assertions hold because numericCounts above zero means at least
                    // one value set both bounds.
                    insight.Minimum = minimums[column]!.Value.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
                    insight.Maximum = maximums[column]!.Value.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
                }
                else if (minimumDates[column].HasValue)
                {
                    // A time column shows its times again, not dates.
                    bool time = table.Columns[column].DataType == typeof(TimeSpan);
                    // Subtracting TimeBase recovers the original TimeSpan. Its default ToString
                    // shows hh:mm:ss, with a day part when the span has one.
                    insight.Minimum = time ? (minimumDates[column]!.Value - TimeBase).ToString() : minimumDates[column]!.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                    insight.Maximum = time ? (maximumDates[column]!.Value - TimeBase).ToString() : maximumDates[column]!.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
                }
                else
                {
                    // Text bounds are cut to 80 characters. For kinds other than text, number and
                    // temporal, the bounds are still empty and stay so.
                    insight.Minimum = Shorten(insight.Minimum, 80);
                    insight.Maximum = Shorten(insight.Maximum, 80);
                }

                // Sum and Average are only set for numeric columns, which keeps them blank for
                // every other kind.
                if (columnKind[column] != ColumnKind.Number)
                {
                    insight.Sum = string.Empty;
                    insight.Average = string.Empty;
                }
            }

            // Columns keep ordinal order.
            result.Columns = insights.ToList();
            return result;
        }

        /// <summary>
        /// Other covers any type not listed in KindOf, such as bool or Guid. Such columns get null,
        /// distinct and top-value counts but no range.
        /// </summary>
        private enum ColumnKind { Text, Number, Temporal, Binary, Other }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. A type not named in any check
        /// becomes Other.
        /// </summary>
        private static ColumnKind KindOf(Type? type)
        {
            if (type == null) return ColumnKind.Other;
            if (type == typeof(string) || type == typeof(char)) return ColumnKind.Text;
            if (IsNumericType(type)) return ColumnKind.Number;
            if (IsTemporalType(type)) return ColumnKind.Temporal;
            if (type == typeof(byte[])) return ColumnKind.Binary;
            return ColumnKind.Other;
        }

        /// <summary>
        /// Keys by length plus a 31-multiplier hash that wraps on overflow. For [1, 2] the hash
        /// runs 17*31+1 = 528, then 528*31+2 = 16370, giving "bin:2:16370".
        /// </summary>
        private static object? BinaryKey(byte[]? value)
        {
            if (value == null) return null;
            // Byte arrays compare by reference, so fall back to a simple content signature.
            int hash = 17;
            foreach (byte item in value) hash = unchecked(hash * 31 + item);
            return "bin:" + value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + hash.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Prefers a caption that is non-blank and differs from ColumnName. It then tries a
        /// non-blank "columnName" extended property, and finally falls back to ColumnName.
        /// </summary>
        internal static string DisplayName(DataColumn? column)
        {
            if (column == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(column.Caption) &&
                !string.Equals(column.Caption, column.ColumnName, StringComparison.Ordinal))
            {
                return column.Caption;
            }

            if (column.ExtendedProperties.Contains("columnName"))
            {
                string? name = Convert.ToString(column.ExtendedProperties["columnName"], System.Globalization.CultureInfo.CurrentCulture);
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }

            return column.ColumnName;
        }

        /// <summary>Finds a column by display name, storage name or stored SQL type.</summary>
        internal static int FindColumn(DataColumnCollection? columns, string? needle, int startIndex)
        {
            // Returns -1 for null or empty collections and for a blank search term.
            if (columns == null || columns.Count == 0) return -1;
            string term = (needle ?? string.Empty).Trim();
            if (term.Length == 0) return -1;

            int count = columns.Count;
            // Wraps startIndex into range even when negative. With 5 columns, -1 becomes 4 and 7
            // becomes 2, so the search visits each column once, starting there and wrapping past
            // the end.
            int first = ((startIndex % count) + count) % count;
            for (int offset = 0; offset < count; offset++)
            {
                int index = (first + offset) % count;
                DataColumn column = columns[index];
                if (column == null) continue;
                // Case-insensitive substring match against three texts, so "int" can match a
                // column named "Points" as well as an "integer" type.
                if (DisplayName(column).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    column.ColumnName.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    FriendlyTypeName(column).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// A non-blank "sqlType" extended property takes precedence over the CLR-based name.
        /// </summary>
        internal static string FriendlyTypeName(DataColumn? column)
        {
            if (column == null) return string.Empty;
            if (column.ExtendedProperties.Contains("sqlType"))
            {
                string? type = Convert.ToString(column.ExtendedProperties["sqlType"], System.Globalization.CultureInfo.CurrentCulture);
                if (!string.IsNullOrWhiteSpace(type)) return type;
            }

            return FriendlyType(column.DataType);
        }

        /// <summary>
        /// Groups some CLR types under short labels. Unlisted types, such as byte, TimeSpan or
        /// DateTimeOffset, show their CLR Name, for example "TimeSpan".
        /// </summary>
        private static string FriendlyType(Type? type)
        {
            if (type == null) return string.Empty;
            if (type == typeof(string)) return "string";
            if (type == typeof(int) || type == typeof(long) || type == typeof(short)) return "integer";
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return "number";
            if (type == typeof(DateTime)) return "datetime";
            if (type == typeof(bool)) return "boolean";
            if (type == typeof(byte[])) return "binary";
            if (type == typeof(Guid)) return "guid";
            return type.Name;
        }

        private static bool IsNumericType(Type type) =>
            type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(decimal) ||
            type == typeof(double) || type == typeof(float) || type == typeof(byte) || type == typeof(sbyte) ||
            type == typeof(uint) || type == typeof(ulong);

        private static bool IsTemporalType(Type type) =>
            type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);

        /// <summary>
        /// The ellipsis takes the last slot, so the result is at most max characters. For example,
        /// "abcdefg" with max 5 becomes "abcd…".
        /// </summary>
        private static string Shorten(string? value, int max)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length > max ? value.Substring(0, Math.Max(0, max - 1)) + "…" : value;
        }

        /// <summary>Tab-separated profile text, one line per column.</summary>
        public static string ToText(GridAnalyticsResult? result, bool localizedHeaders = true)
        {
            if (result == null) return string.Empty;

            var builder = new StringBuilder();
            builder.AppendLine(string.Join("\t",
                localizedHeaders ? LocalizationManager.T("Column") : "Column",
                localizedHeaders ? LocalizationManager.T("Type") : "Type",
                localizedHeaders ? LocalizationManager.T("Non-null") : "Non-null",
                localizedHeaders ? LocalizationManager.T("Nulls") : "Nulls",
                localizedHeaders ? LocalizationManager.T("Distinct") : "Distinct",
                localizedHeaders ? LocalizationManager.T("Min") : "Min",
                localizedHeaders ? LocalizationManager.T("Max") : "Max",
                localizedHeaders ? LocalizationManager.T("Average") : "Average",
                localizedHeaders ? LocalizationManager.T("Sum") : "Sum",
                localizedHeaders ? LocalizationManager.T("Most common") : "Most common"));

            // Free-text fields pass through OneField. Average and Sum are written as-is, because
            // they come from numeric formatting.
            foreach (GridColumnInsight column in result.Columns)
            {
                builder.AppendLine(string.Join("\t",
                    OneField(column.Name),
                    column.DataType,
                    column.NonNull.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    column.NullCount.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    column.Distinct.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    OneField(column.Minimum),
                    OneField(column.Maximum),
                    column.Average,
                    column.Sum,
                    (column.MostCommonCount > 0) ? OneField(column.MostCommon) + " (" + column.MostCommonCount + ")" : string.Empty));
            }

            // Each line, the last included, ends with Environment.NewLine from AppendLine.
            return builder.ToString();
        }

        // A tab or line break inside a value would start another field or line, so it becomes a space.
        private static string OneField(string? value) =>
            (value ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }
}
