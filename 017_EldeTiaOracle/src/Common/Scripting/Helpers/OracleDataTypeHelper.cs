/*
 * Maps Oracle type-name strings, which may carry a length suffix such as "NUMBER(10,2)", onto the
 * OracleDataType enum and classifies them. Every classifier and the length calculation first call
 * DataTypeFromString, so its suffix stripping, case-insensitive matching and exceptions on unknown
 * names apply to all of them.
 */
using System;
using EldeTia.Database.Model;

namespace EldeTia.Oracle.Common.Scripting.Helpers
{
    public class OracleDataTypeHelper
    {
        /// <summary>
        /// Convert a string typename into an OracleDataType value
        /// </summary>
        public static OracleDataType DataTypeFromString(string value)
        {
            var parse = string.Empty;

            if (value != null && !string.IsNullOrEmpty(value))
                parse = value.Trim();

            // OK, the parser pulls it all back into one string and uses ( and ),
            // rather than parsing out the length, so we need to remove the length.
            var idx = parse.IndexOf("(", StringComparison.Ordinal);
            // Requiring idx > 0 cuts "Number(10,2)" at index 6 to "Number", while a string that
            // starts with "(" is left whole and fails to parse.
            if (idx > 0)
                parse = parse.Substring(0, idx);

            // Matching ignores case, so "VARCHAR2" parses as Varchar2; a name with no matching
            // enum member, including the empty string left by null input, makes Enum.Parse throw
            // ArgumentException.
            return (OracleDataType)Enum.Parse(typeof(OracleDataType), parse, true);
        }

        public static bool IsNumericType(string value)
        {
            var dataType = DataTypeFromString(value);
            switch (dataType)
            {
                case OracleDataType.Float:
                case OracleDataType.Number:
                case OracleDataType.Integer:
                case OracleDataType.BinaryDouble:
                case OracleDataType.BinaryFloat:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only Timestamp counts here; Date is reported separately by IsDateType.
        /// </summary>
        public static bool IsDateTimeType(string value)
        {
            // Ok, Date isn't really a DATETIME, but Timestamp isn't as good....
            switch (DataTypeFromString(value))
            {
                case OracleDataType.Timestamp:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsDateType(string value)
        {
            switch (DataTypeFromString(value))
            {
                case OracleDataType.Date:
                    return true;
                default:
                    return false;
            }
        }

        public static int LengthFromDatabaseColumn(DatabaseColumn databaseColumn)
        {
            // The column's DataType string goes through the same suffix stripping, so
            // "VARCHAR2(50)" resolves to Varchar2 and the length comes from the column's Length
            // property.
            var t = DataTypeFromString(databaseColumn.DataType);

            switch (t)
            {
                case OracleDataType.Char:
                case OracleDataType.Varchar2:
                case OracleDataType.Varchar:
                case OracleDataType.Nchar:
                case OracleDataType.Nvarchar2:
                case OracleDataType.Clob:
                case OracleDataType.Long:
                    return databaseColumn.Length;
                case OracleDataType.Number:
                case OracleDataType.BinaryFloat:
                case OracleDataType.BinaryDouble:                
                        // Length and scale are added plus one, e.g. Length 10 and Scale 2 give 13.
                        return databaseColumn.Length + databaseColumn.Scale + 1;
                
                case OracleDataType.Float:
                    // A Float with no positive length falls back to the same 32 as unlisted types.
                    if (databaseColumn.Length >= 1)
                        return databaseColumn.Length;
                    else
                    return 32;
                default:
                    return 32;
            }
        }
    }
}
