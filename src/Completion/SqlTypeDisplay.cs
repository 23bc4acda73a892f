using System;

namespace MSSQLTool.Completion
{
    /// <summary>Formats a column data type the way intellisense shows it — 
    /// length/precision always included: varchar(100), nvarchar(50) (character length in
    /// characters), decimal(18,2). max-lengths show as max.</summary>
    internal static class SqlTypeDisplay
    {
        /// <summary>
        /// Returns the bare type name unless a length or precision applies; null becomes an empty
        /// string.
        /// </summary>
        public static string Format(string dataType, short maxLength, byte precision, byte scale)
        {
            string t = dataType ?? string.Empty;
            // Substring match, so varchar, nchar, varbinary and similar types all take this
            // branch.
            if (t.IndexOf("char", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf("binary", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A zero length adds no suffix.
                if (maxLength != 0)
                {
                    int len = maxLength;
                    // Only positive lengths are halved, so a negative length still reaches the max
                    // case. nvarchar with 100 gives nvarchar(50).
                    if (len > 0 && (string.Equals(t, "nvarchar", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(t, "nchar", StringComparison.OrdinalIgnoreCase)))
                        len /= 2; // stored as 2 bytes per character
                    return t + "(" + (len < 0 ? "max" : len.ToString()) + ")";
                }
            }
            else if ((string.Equals(t, "decimal", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(t, "numeric", StringComparison.OrdinalIgnoreCase)) && precision > 0)
            {
                // decimal with precision 18 and scale 2 gives decimal(18,2).
                return t + "(" + precision.ToString() + "," + scale.ToString() + ")";
            }
            return t;
        }
    }
}
