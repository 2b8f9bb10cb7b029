using System;
using EldeTia.Database.DataScripter.Microsoft;
using EldeTia.Database.Model;

namespace EldeTia.SqlServer.Scripting.Helpers
{
    /// <summary>
    ///     Helper class for converting data from string to a <see cref="MicrosoftDataType" />, and vice versa.
    /// </summary>
    public class MicrosoftDataTypeHelper
    {
        /// <summary>
        ///     Takes a string value retrieved from an <see cref="DatabaseColumn" /> and converts it to a structured
        ///     <see cref="MicrosoftDataType" />.
        /// </summary>
        public static MicrosoftDataType DataTypeFromString(string value)
        {
            // A null or empty value becomes an empty string, so Enum.Parse below throws
            // ArgumentException rather than the Trim throwing a null reference.
            var strValue = string.Empty;
            if (!string.IsNullOrEmpty(value))
                strValue = value.Trim();

            // Everything from the first bracket on is dropped, so "nvarchar(50)" parses as
            // Nvarchar. A value that starts with "(" has its bracket at index 0, is kept whole and
            // fails to parse.
            var bracketIndex = strValue.IndexOf("(", System.StringComparison.Ordinal);
            if (bracketIndex > 0)
                strValue = strValue.Substring(0, bracketIndex);

            // Parsing ignores case, so "NVARCHAR" and "nvarchar" both match. A name with no enum
            // member, such as "xml" or "uniqueidentifier", throws here, and so does every
            // Is...Type method that calls this.
            return (MicrosoftDataType) Enum.Parse(typeof(MicrosoftDataType), strValue, true);
        }

        /// <summary>
        ///     Is Numeric Data Type
        /// </summary>
        public static bool IsNumericType(string value)
        {
            switch (DataTypeFromString(value))
            {
                case MicrosoftDataType.Decimal:
                case MicrosoftDataType.Numeric:
                case MicrosoftDataType.Int:
                case MicrosoftDataType.Money:
                case MicrosoftDataType.SmallMoney:
                case MicrosoftDataType.Bigint:
                case MicrosoftDataType.Smallint:
                case MicrosoftDataType.Tinyint:
                case MicrosoftDataType.Float:
                case MicrosoftDataType.Real:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        ///     Is Datetime Data Type
        /// </summary>
        public static bool IsDateTimeType(string value)
        {
            var dataType = DataTypeFromString(value);
            if (dataType == MicrosoftDataType.Datetime || dataType == MicrosoftDataType.SmallDatetime)
                return true;
            return false;
        }

        /// <summary>
        ///     Is Datetime2 Data Type
        /// </summary>
        public static bool IsDateTime2Type(string value)
        {
            if (DataTypeFromString(value) == MicrosoftDataType.Datetime2)
                return true;
            return false;
        }

        /// <summary>
        ///     Is Date Data Type
        /// </summary>
        public static bool IsDateType(string value)
        {
            if (DataTypeFromString(value) == MicrosoftDataType.Date)
                return true;
            return false;
        }

        /// <summary>
        ///     Is Time Data Type
        /// </summary>
        public static bool IsTimeType(string value)
        {
            if (DataTypeFromString(value) == MicrosoftDataType.Time)
                return true;
            return false;
        }

        /// <summary>
        ///     Returns the correct length of a column based on the data type supplied.
        /// </summary>
        public static int LengthFromDatabaseColumn(DatabaseColumn databaseColumn)
        {
            // Throws for a type name missing from MicrosoftDataType, because DataTypeFromString
            // does.
            switch (DataTypeFromString(databaseColumn.DataType))
            {
                case MicrosoftDataType.Varchar:
                case MicrosoftDataType.Nvarchar:
                case MicrosoftDataType.Char:
                case MicrosoftDataType.Nchar:
                    return databaseColumn.Length;
                case MicrosoftDataType.Decimal:
                case MicrosoftDataType.Numeric:
                case MicrosoftDataType.Money:
                case MicrosoftDataType.SmallMoney:
                    // Worked example: decimal(10,2) stored as Length 10 and Scale 2 gives 10 + 2 +
                    // 1 = 13.
                    return databaseColumn.Length + databaseColumn.Scale + 1; // add space for decimal point
                case MicrosoftDataType.Int:
                case MicrosoftDataType.Float:
                    // A Length of zero or below falls back to the bit width of the type: 32 here,
                    // then 16, 8 and 64 in the cases below.
                    return databaseColumn.Length >= 1 ? databaseColumn.Length : 32; // set default for these types if not set
                case MicrosoftDataType.Smallint:
                    return databaseColumn.Length >= 1 ? databaseColumn.Length : 16; // set default for these types if not set
                case MicrosoftDataType.Tinyint:
                    return databaseColumn.Length >= 1 ? databaseColumn.Length : 8; // set default for these types if not set
                case MicrosoftDataType.Bigint:
                    return databaseColumn.Length >= 1 ? databaseColumn.Length : 64; // set default for these types if not set
                case MicrosoftDataType.Real:
                    // Real has no fallback, so a zero Length is returned as zero.
                    return databaseColumn.Length;
                default:
                    // Every other type, including dates, Bit and Text, gets a fixed 32 whatever
                    // Length the column holds.
                    return 32;
            }
        }
    }
}
