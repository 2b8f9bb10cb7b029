/*
 * Maps SQL Server type names to MicrosoftDataType values, answers type-family questions about
 * them, and derives a length for a column. DataTypeFromString does the parsing, and every other
 * method calls it first. Because of that, a name that matches no enum member makes Enum.Parse
 * throw in any of these methods.
 */
using EldeTia.Templates.Database;

namespace EldeTia.SqlServer.Scripting.Helpers
{
    public class SqlServerDataTypeHelper
    {
        public static MicrosoftDataType DataTypeFromString(string value)
        {
            // A null or empty input becomes an empty string, so Enum.Parse throws
            // ArgumentException instead of a NullReferenceException coming from Trim.
            var trimmedValue = string.Empty;
            if (!string.IsNullOrEmpty(value))
                trimmedValue = value.Trim();
            // A size suffix is cut away, so "nvarchar(50)" becomes "nvarchar". The check is paren
            // > 0, so a "(" at index 0 is left in place.
            var paren = trimmedValue.IndexOf("(", StringComparison.Ordinal);
            if (paren > 0)
                trimmedValue = trimmedValue.Substring(0, paren);
            // The parse ignores case, so "NVARCHAR" and "NVarChar" both match Nvarchar.
            return (MicrosoftDataType)Enum.Parse(typeof(MicrosoftDataType), trimmedValue, true);
        }

        public static bool IsNumericType(string value)
        {
            // Money, SmallMoney, Float and Real count as numeric here along with the integer and
            // exact decimal types; any other member gives false.
            return DataTypeFromString(value) switch
            {
                MicrosoftDataType.Decimal => true,
                MicrosoftDataType.Numeric => true,
                MicrosoftDataType.Int => true,
                MicrosoftDataType.Money => true,
                MicrosoftDataType.SmallMoney => true,
                MicrosoftDataType.Bigint => true,
                MicrosoftDataType.Smallint => true,
                MicrosoftDataType.Tinyint => true,
                MicrosoftDataType.Float => true,
                MicrosoftDataType.Real => true,
                _ => false,
            };
        }

        /// <summary>
        /// Only Datetime and SmallDatetime match. Datetime2, Date, Time and Datetimeoffset each
        /// have a check of their own.
        /// </summary>
        public static bool IsDateTimeType(string value)
        {
            return DataTypeFromString(value) switch
            {
                MicrosoftDataType.Datetime => true,
                MicrosoftDataType.SmallDatetime => true,
                _ => false,
            };
        }

        public static bool IsDateTime2Type(string value)
        {
            return DataTypeFromString(value) switch
            {
                MicrosoftDataType.Datetime2 => true,
                _ => false,
            };
        }

        public static bool IsDateType(string value)
        {
            return DataTypeFromString(value) switch
            {
                MicrosoftDataType.Date => true,
                _ => false,
            };
        }

        public static bool IsTimeType(string value)
        {
            return DataTypeFromString(value) switch
            {
                MicrosoftDataType.Time => true,
                _ => false,
            };
        }

        public static bool IsDateTimeOffsetType(string value)
        {
            return DataTypeFromString(value) switch
            {
                MicrosoftDataType.Datetimeoffset => true,
                _ => false,
            };
        }

        /// <summary>
        /// Image counts as binary together with Binary and Varbinary.
        /// </summary>
        public static bool IsBinaryType(string value)
        {
            return DataTypeFromString(value) switch
            {
                MicrosoftDataType.Binary => true,
                MicrosoftDataType.Varbinary => true,
                MicrosoftDataType.Image => true,
                _ => false,
            };
        }

        public static bool IsGuidType(string value)
        {
            return DataTypeFromString(value) switch
            {
                MicrosoftDataType.Uniqueidentifier => true,
                _ => false,
            };
        }

        public static int LengthFromDatabaseColumn(DatabaseColumn databaseColumn)
        {
            switch (DataTypeFromString(databaseColumn.DataType))
            {
                case MicrosoftDataType.Varchar:
                case MicrosoftDataType.Nvarchar:
                case MicrosoftDataType.Char:
                case MicrosoftDataType.Nchar:
                    return databaseColumn.Length;

                // Decimal-like types return precision plus scale plus one. For example, Length 18
                // and Scale 2 give 18 + 2 + 1 = 21.
                case MicrosoftDataType.Decimal:
                case MicrosoftDataType.Numeric:
                case MicrosoftDataType.Money:
                case MicrosoftDataType.SmallMoney:
                    return databaseColumn.Length + databaseColumn.Scale + 1;

                // Integer types keep a declared Length of 1 or more. Otherwise they fall back to
                // their bit width: 32 for Int, 16 for Smallint, 8 for Tinyint and 64 for Bigint.
                case MicrosoftDataType.Int:
                    return databaseColumn.Length >= 1 ? databaseColumn.Length : 32;

                case MicrosoftDataType.Float:
                    return databaseColumn.Length >= 1 ? databaseColumn.Length : 32;

                case MicrosoftDataType.Smallint:
                    return databaseColumn.Length >= 1 ? databaseColumn.Length : 16;

                case MicrosoftDataType.Tinyint:
                    return databaseColumn.Length >= 1 ? databaseColumn.Length : 8;

                case MicrosoftDataType.Bigint:
                    return databaseColumn.Length >= 1 ? databaseColumn.Length : 64;

                // Real has no fallback, so a Length of 0 is returned as 0.
                case MicrosoftDataType.Real:
                    return databaseColumn.Length;

                // Any other parsed type, such as date or binary types, gets 32.
                default:
                    return 32;
            }
        }
    }
}
