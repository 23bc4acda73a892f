/*
 * Holds the built-in T-SQL vocabulary that completion and hover text draw on: a table of functions
 * with their signatures and notes, data type names, snippet shortcuts, and two keyword lists. The
 * function table is built once, when the class is initialized, by passing F entries to
 * BuildFunctions, and every lookup goes through FindBuiltIn. BuiltInSignatureVariants uses
 * ParameterCount to drop overloads too short for the argument being typed. FunctionDocumentation
 * assembles the hover text from one entry. Callers receive copies of the signature arrays, so the
 * shared table is not changed through them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MSSQLTool.Completion
{
    // Built-in vocabulary of T-SQL: functions with their signatures and notes, data types, and the
    // snippet shortcuts.
    internal static partial class SqlCompletionAnalyzer
    {
        /// <summary>
        /// One entry of the function table; its fields are public and are set only by F.
        /// </summary>
        private sealed class BuiltInFunction
        {
            /// <summary>
            /// This is the dictionary key, compared ignoring case, and the title shown by
            /// FunctionDocumentation.
            /// </summary>
            public string Name;
            /// <summary>Lowest compatibility level that knows the function; 0 for all.</summary>
            public int MinimumLevel;
            /// <summary>
            /// English text that goes through LocalizationManager.T when it is shown; when it is
            /// null or empty, HasUsageNotes returns false and the hover text has no note paragraph.
            /// </summary>
            public string Note;
            public string[] Signatures;
        }

        /// <summary>
        /// The keys ignore case, so "count" and "Count" both find COUNT. Two entries whose names
        /// differ only in case would make BuildFunctions throw during type initialization, so each
        /// name may appear only once.
        /// </summary>
        private static readonly Dictionary<string, BuiltInFunction> BuiltInFunctions = BuildFunctions(
            F("COUNT", 0, "Number of rows, or of non-NULL values of the expression.", "COUNT(*)", "COUNT([ALL | DISTINCT] expression)"),
            F("COUNT_BIG", 0, "Like COUNT, returning bigint.", "COUNT_BIG(*)", "COUNT_BIG([ALL | DISTINCT] expression)"),
            F("SUM", 0, "Sum of the non-NULL values.", "SUM([ALL | DISTINCT] expression)"),
            F("AVG", 0, "Average of the non-NULL values; integer input gives an integer result.", "AVG([ALL | DISTINCT] expression)"),
            F("MIN", 0, "Smallest non-NULL value.", "MIN(expression)"),
            F("MAX", 0, "Largest non-NULL value.", "MAX(expression)"),
            F("STRING_AGG", 140, "Joins the values of a group with a separator; NULL values are skipped.", "STRING_AGG(expression, separator) [WITHIN GROUP (ORDER BY ...)]"),
            F("LEN", 0, "Number of characters, not counting trailing spaces.", "LEN(string)"),
            F("DATALENGTH", 0, "Number of bytes used by the value.", "DATALENGTH(expression)"),
            F("LEFT", 0, "The first length characters of the string.", "LEFT(string, length)"),
            F("RIGHT", 0, "The last length characters of the string.", "RIGHT(string, length)"),
            F("SUBSTRING", 0, "Part of a string; start is 1-based.", "SUBSTRING(expression, start, length)"),
            F("CHARINDEX", 0, "1-based position of the first occurrence, or 0.", "CHARINDEX(find, search)", "CHARINDEX(find, search, start)"),
            F("PATINDEX", 0, "1-based position of the first match of a LIKE pattern, or 0.", "PATINDEX('%pattern%', expression)"),
            F("REPLACE", 0, "Replaces every occurrence of a string.", "REPLACE(string, find, replacement)"),
            F("UPPER", 0, "Upper-case copy of the string.", "UPPER(string)"),
            F("LOWER", 0, "Lower-case copy of the string.", "LOWER(string)"),
            F("LTRIM", 0, "Removes leading spaces.", "LTRIM(string)"),
            F("RTRIM", 0, "Removes trailing spaces.", "RTRIM(string)"),
            F("TRIM", 140, "Removes leading and trailing spaces or the given characters.", "TRIM(string)", "TRIM(characters FROM string)"),
            F("CONCAT", 0, "Joins the values as strings; NULL counts as empty.", "CONCAT(value1, value2, ...)"),
            F("CONCAT_WS", 140, "Joins the values with a separator, skipping NULL values.", "CONCAT_WS(separator, value1, value2, ...)"),
            F("FORMAT", 0, "Formats a value with a .NET format string; slow on large sets.", "FORMAT(value, format)", "FORMAT(value, format, culture)"),
            F("STUFF", 0, "Deletes length characters at start and inserts a string there.", "STUFF(string, start, length, insert)"),
            F("REPLICATE", 0, "Repeats a string.", "REPLICATE(string, count)"),
            F("REVERSE", 0, "The string backwards.", "REVERSE(string)"),
            F("QUOTENAME", 0, "Delimits a name as a valid identifier, [name] by default.", "QUOTENAME(string)", "QUOTENAME(string, quote_character)"),
            F("STRING_SPLIT", 130, "Table of the substrings between separators (column value).", "STRING_SPLIT(string, separator)", "STRING_SPLIT(string, separator, enable_ordinal)"),
            F("GETDATE", 0, "Current date and time of the server as datetime.", "GETDATE()"),
            F("GETUTCDATE", 0, "Current UTC date and time as datetime.", "GETUTCDATE()"),
            F("SYSDATETIME", 0, "Current date and time of the server as datetime2(7).", "SYSDATETIME()"),
            F("SYSDATETIMEOFFSET", 0, "Current date and time with the server's offset.", "SYSDATETIMEOFFSET()"),
            F("DATEADD", 0, "Adds number intervals of datepart to the date.", "DATEADD(datepart, number, date)"),
            F("DATEDIFF", 0, "Number of datepart boundaries crossed between two dates.", "DATEDIFF(datepart, startdate, enddate)"),
            F("DATEDIFF_BIG", 130, "Like DATEDIFF, returning bigint.", "DATEDIFF_BIG(datepart, startdate, enddate)"),
            F("DATEPART", 0, "The datepart of a date as an integer.", "DATEPART(datepart, date)"),
            F("DATENAME", 0, "The datepart of a date as a string.", "DATENAME(datepart, date)"),
            F("DATEFROMPARTS", 0, "Builds a date from its parts.", "DATEFROMPARTS(year, month, day)"),
            F("DATETRUNC", 160, "Truncates a date to the datepart.", "DATETRUNC(datepart, date)"),
            F("EOMONTH", 0, "Last day of the month, optionally months later.", "EOMONTH(date)", "EOMONTH(date, months)"),
            F("YEAR", 0, "Year of the date.", "YEAR(date)"),
            F("MONTH", 0, "Month of the date.", "MONTH(date)"),
            F("DAY", 0, "Day of the month of the date.", "DAY(date)"),
            F("CAST", 0, "Converts the expression to the data type.", "CAST(expression AS data_type)"),
            F("CONVERT", 0, "Converts the expression to the data type; style picks date and number formats.", "CONVERT(data_type, expression)", "CONVERT(data_type, expression, style)"),
            F("TRY_CAST", 0, "Like CAST, giving NULL when the conversion fails.", "TRY_CAST(expression AS data_type)"),
            F("TRY_CONVERT", 0, "Like CONVERT, giving NULL when the conversion fails.", "TRY_CONVERT(data_type, expression)", "TRY_CONVERT(data_type, expression, style)"),
            F("PARSE", 0, "Converts a string with a culture.", "PARSE(string AS data_type)", "PARSE(string AS data_type USING culture)"),
            F("TRY_PARSE", 0, "Like PARSE, giving NULL when the conversion fails.", "TRY_PARSE(string AS data_type)", "TRY_PARSE(string AS data_type USING culture)"),
            F("ISNULL", 0, "The replacement when the expression is NULL; the result has the type of the expression.", "ISNULL(expression, replacement)"),
            F("COALESCE", 0, "The first non-NULL argument.", "COALESCE(expression1, expression2, ...)"),
            F("NULLIF", 0, "NULL when both expressions are equal, else the first.", "NULLIF(expression1, expression2)"),
            F("IIF", 0, "The true or false value depending on the condition.", "IIF(condition, true_value, false_value)"),
            F("CHOOSE", 0, "The value at the 1-based index.", "CHOOSE(index, value1, value2, ...)"),
            F("GREATEST", 160, "The largest of the values.", "GREATEST(expression1, expression2, ...)"),
            F("LEAST", 160, "The smallest of the values.", "LEAST(expression1, expression2, ...)"),
            F("ABS", 0, "Absolute value.", "ABS(number)"),
            F("ROUND", 0, "Rounds to length decimals; a non-zero function truncates.", "ROUND(number, length)", "ROUND(number, length, function)"),
            F("CEILING", 0, "Smallest integer greater than or equal to the number.", "CEILING(number)"),
            F("FLOOR", 0, "Largest integer less than or equal to the number.", "FLOOR(number)"),
            F("POWER", 0, "The number raised to the power.", "POWER(number, power)"),
            F("SQRT", 0, "Square root.", "SQRT(number)"),
            F("RAND", 0, "Random float from 0 to 1; one value per query unless seeded per row.", "RAND()", "RAND(seed)"),
            F("ROW_NUMBER", 0, "Sequential number of the row within its partition.", "ROW_NUMBER() OVER ([PARTITION BY ...] ORDER BY ...)"),
            F("RANK", 0, "Rank with gaps after ties.", "RANK() OVER ([PARTITION BY ...] ORDER BY ...)"),
            F("DENSE_RANK", 0, "Rank without gaps after ties.", "DENSE_RANK() OVER ([PARTITION BY ...] ORDER BY ...)"),
            F("NTILE", 0, "Number of the group when the rows are dealt into count groups.", "NTILE(count) OVER ([PARTITION BY ...] ORDER BY ...)"),
            F("LAG", 0, "Value from a previous row of the partition.", "LAG(expression [, offset [, default]]) OVER ([PARTITION BY ...] ORDER BY ...)"),
            F("LEAD", 0, "Value from a following row of the partition.", "LEAD(expression [, offset [, default]]) OVER ([PARTITION BY ...] ORDER BY ...)"),
            F("FIRST_VALUE", 0, "First value of the window frame.", "FIRST_VALUE(expression) OVER ([PARTITION BY ...] ORDER BY ...)"),
            F("LAST_VALUE", 0, "Last value of the window frame; mind the default frame.", "LAST_VALUE(expression) OVER ([PARTITION BY ...] ORDER BY ... ROWS ...)"),
            F("NEWID", 0, "New random uniqueidentifier.", "NEWID()"),
            F("OBJECT_ID", 0, "Object id of a name, or NULL.", "OBJECT_ID('name')", "OBJECT_ID('name', 'type')"),
            F("OBJECT_NAME", 0, "Name of an object id.", "OBJECT_NAME(object_id)", "OBJECT_NAME(object_id, database_id)"),
            F("DB_NAME", 0, "Name of the current or given database.", "DB_NAME()", "DB_NAME(database_id)"),
            F("SCOPE_IDENTITY", 0, "Last identity value inserted in the same scope.", "SCOPE_IDENTITY()"),
            F("ERROR_MESSAGE", 0, "Message of the error caught by CATCH.", "ERROR_MESSAGE()"),
            F("ERROR_NUMBER", 0, "Number of the error caught by CATCH.", "ERROR_NUMBER()"),
            F("JSON_VALUE", 130, "Scalar value at a JSON path.", "JSON_VALUE(json, path)"),
            F("JSON_QUERY", 130, "Object or array at a JSON path.", "JSON_QUERY(json [, path])"),
            F("ISJSON", 130, "1 when the string is valid JSON.", "ISJSON(expression)"),
            F("OPENJSON", 130, "Rows of a JSON object or array.", "OPENJSON(json [, path]) [WITH (columns)]"),
            F("@@ROWCOUNT", 0, "Rows affected by the last statement.", "@@ROWCOUNT"),
            F("@@IDENTITY", 0, "Last identity value inserted in any scope of the session.", "@@IDENTITY"),
            F("@@ERROR", 0, "Error number of the last statement, 0 after success.", "@@ERROR"),
            F("@@TRANCOUNT", 0, "Number of open transactions of the session.", "@@TRANCOUNT"),
            F("@@SPID", 0, "Session id.", "@@SPID"),
            F("@@VERSION", 0, "Version text of the server.", "@@VERSION"));

        /// <summary>
        /// Data type names, written in lower case unlike the upper-case function and keyword
        /// entries.
        /// </summary>
        private static readonly string[] BuiltInTypes =
        {
            "bigint", "int", "smallint", "tinyint", "bit", "decimal", "numeric", "money", "smallmoney",
            "float", "real", "date", "time", "datetime", "datetime2", "datetimeoffset", "smalldatetime",
            "char", "varchar", "nchar", "nvarchar", "text", "ntext", "binary", "varbinary", "image",
            "uniqueidentifier", "xml", "sql_variant", "geography", "geometry", "hierarchyid", "rowversion",
            "sysname", "table", "cursor"
        };

        /// <summary>Shortcut → expansion.</summary>
        private static readonly KeyValuePair<string, string>[] Snippets =
        {
            new KeyValuePair<string, string>("ssf", "SELECT * FROM "),
            new KeyValuePair<string, string>("st100", "SELECT TOP (100) * FROM "),
            new KeyValuePair<string, string>("scf", "SELECT COUNT(*) FROM "),
            new KeyValuePair<string, string>("ii", "INSERT INTO "),
            new KeyValuePair<string, string>("uu", "UPDATE "),
            new KeyValuePair<string, string>("df", "DELETE FROM "),
            new KeyValuePair<string, string>("be", "BEGIN\r\n\r\nEND"),
            new KeyValuePair<string, string>("bt", "BEGIN TRY\r\n\r\nEND TRY\r\nBEGIN CATCH\r\n\r\nEND CATCH")
        };

        /// <summary>
        /// Multi-word phrases such as "GROUP BY" and "UNION ALL" are single entries, not two
        /// separate words.
        /// </summary>
        private static readonly string[] GeneralKeywords =
        {
            "FROM", "WHERE", "AND", "OR", "NOT", "NULL", "IS", "IN", "LIKE", "BETWEEN", "EXISTS", "CASE",
            "WHEN", "THEN", "ELSE", "END", "AS", "ON", "JOIN", "INNER JOIN", "LEFT JOIN", "GROUP BY",
            "ORDER BY", "HAVING", "UNION", "UNION ALL", "DISTINCT", "TOP", "INTO", "VALUES", "OUTPUT", "OVER"
        };

        /// <summary>
        /// Keywords that may follow a table source: the join and apply forms, the next clause,
        /// UNION, or WITH.
        /// </summary>
        private static readonly string[] SourceFollowers =
        {
            "WHERE", "JOIN", "INNER JOIN", "LEFT JOIN", "RIGHT JOIN", "FULL JOIN", "CROSS JOIN",
            "CROSS APPLY", "OUTER APPLY", "GROUP BY", "ORDER BY", "UNION", "WITH"
        };

        /// <summary>
        /// Returns the overloads still open at the zero-based argumentIndex, or an empty array for
        /// an unknown name. Example: CHARINDEX at index 2 (its third argument) drops
        /// "CHARINDEX(find, search)", which has 2 parameters and 2 is not greater than 2, and keeps
        /// the three-parameter form.
        /// </summary>
        public static string[] BuiltInSignatureVariants(string target, int argumentIndex)
        {
            // The lookup goes through FindBuiltIn, so the name's case does not matter.
            BuiltInFunction function = FindBuiltIn(target);
            // An unknown name gives an empty array, not null, so callers can iterate the result
            // without a check.
            if (function == null) return Array.Empty<string>();
            // Index 0, and -1 (no open call), exclude nothing; the array is cloned so callers
            // cannot reorder or overwrite the shared table.
            if (argumentIndex <= 0) return (string[])function.Signatures.Clone();
            // Variants too short for the argument being written are left out, unless that leaves
            // none.
            string[] fitting = function.Signatures
                .Where(s => s.Contains("...") || ParameterCount(s) > argumentIndex)
                .ToArray();
            // The "..." test above looks at the whole signature, so variadic forms such as
            // COALESCE are always kept, and so are window functions, whose OVER clause contains
            // "...". When nothing fits, for example ABS at index 3, every overload is returned
            // rather than none.
            return fitting.Length > 0 ? fitting : (string[])function.Signatures.Clone();
        }

        /// <summary>
        /// Returns true only for a known function whose note is non-empty.
        /// </summary>
        public static bool HasUsageNotes(string functionName)
        {
            BuiltInFunction function = FindBuiltIn(functionName);
            return function != null && !string.IsNullOrEmpty(function.Note);
        }

        /// <summary>
        /// Hover text of a built-in function: title, each signature, and the note; null for a name
        /// that is not built in.
        /// </summary>
        public static string FunctionDocumentation(string functionName)
        {
            // Unknown names return null, unlike BuiltInSignatureVariants, which returns an empty
            // array.
            BuiltInFunction function = FindBuiltIn(functionName);
            if (function == null) return null;
            StringBuilder text = new StringBuilder();
            // The first line is the localized word, two spaces, and the name as stored in the
            // table, for example "Function  COUNT", whatever case the caller used.
            text.Append(LocalizationManager.T("Function")).Append("  ").Append(function.Name);
            // Each overload goes on its own line, and signatures are not localized. For CHARINDEX
            // this gives two lines after the title.
            foreach (string signature in function.Signatures)
            {
                text.AppendLine().Append(signature);
            }
            // Skipping an empty note avoids leaving a trailing blank line.
            if (!string.IsNullOrEmpty(function.Note))
            {
                // Two line breaks leave one blank line between the signatures and the note. The
                // English note is itself the key passed to T.
                text.AppendLine().AppendLine().Append(LocalizationManager.T(function.Note));
            }
            return text.ToString();
        }

        /// <summary>
        /// Returns the function entry for a name, or null.
        /// </summary>
        private static BuiltInFunction FindBuiltIn(string name)
        {
            // The name is cleaned by Clean before it is used as a key.
            string key = Clean(name);
            BuiltInFunction function;
            // An empty key returns null at once, without a dictionary lookup.
            return key.Length > 0 && BuiltInFunctions.TryGetValue(key, out function) ? function : null;
        }

        /// <summary>
        /// Arguments of one signature: commas at the first parenthesis level plus one; "f()" has
        /// none.
        /// </summary>
        private static int ParameterCount(string signature)
        {
            // Counts only the first parenthesized list. "DATEADD(datepart, number, date)" gives 3.
            // In "STRING_AGG(expression, separator) [WITHIN GROUP (ORDER BY ...)]" the loop stops
            // at the first closing parenthesis and returns 2.
            int open = signature.IndexOf('(');
            // A signature with no parenthesis (the @@ entries) returns 0, and so does one whose
            // ")" directly follows "(", such as GETDATE().
            if (open < 0 || signature.IndexOf(')', open) == open + 1) return 0;
            // The count starts at 1 because a non-empty list has one more argument than commas;
            // "COUNT(*)" has no commas and returns 1.
            int count = 1, depth = 0;
            // The loop starts at the opening parenthesis itself, so depth becomes 1 at once and
            // only commas at that level are counted. Square brackets are not tracked, so
            // "LAG(expression [, offset [, default]]) ..." counts 3.
            for (int i = open; i < signature.Length; i++)
            {
                char c = signature[i];
                if (c == '(') depth++;
                else if (c == ')') { if (--depth == 0) break; }
                else if (c == ',' && depth == 1) count++;
            }
            // If the parenthesis never closes, every comma at depth 1 up to the end of the
            // signature is counted.
            return count;
        }

        /// <summary>
        /// Builds one table entry; signatures is a params array, so an entry can list any number of
        /// overloads, kept in the order written.
        /// </summary>
        private static BuiltInFunction F(string name, int minimumLevel, string note, params string[] signatures)
        {
            return new BuiltInFunction { Name = name, MinimumLevel = minimumLevel, Note = note, Signatures = signatures };
        }

        /// <summary>
        /// ToDictionary throws ArgumentException on a duplicate key, and with the ignore-case
        /// comparer names differing only in case count as duplicates. During static initialization
        /// that surfaces as TypeInitializationException, and every member of the class then fails.
        /// </summary>
        private static Dictionary<string, BuiltInFunction> BuildFunctions(params BuiltInFunction[] functions)
        {
            return functions.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        }
    }
}
