/*
 * Maps Oracle type text onto the OracleDataType enum and answers type-family and display-length
 * questions from it. Every method except IsLongType goes through DataTypeFromString, which throws
 * for text that names no enum member.
 */
namespace EldeTia.Oracle.Scripting.Helpers;

using EldeTia.Templates.Database;

using System;



public class OracleDataTypeHelper
{
    public static OracleDataType DataTypeFromString(string value)
    {
        var dataTypeString = string.Empty;
        if (!string.IsNullOrEmpty(value))
        {
            dataTypeString = value.Trim();
        }

        // Only the text before the first parenthesis is parsed, so "NUMBER(10,2)" parses as
        // Number. The idx > 0 test leaves text that starts with '(' intact.
        var idx = dataTypeString.IndexOf("(", System.StringComparison.Ordinal);
        if (idx > 0)
        {
            dataTypeString = dataTypeString.Substring(0, idx);
        }

        // Matching ignores case, and empty or unrecognised text makes Enum.Parse throw.
        return (OracleDataType)System.Enum.Parse(typeof(OracleDataType), dataTypeString, true);
    }

    public static bool IsNumericType(string value)
    {
        var dataType = DataTypeFromString(value);

        return
            dataType == OracleDataType.Number ||
            dataType == OracleDataType.Float ||
            dataType == OracleDataType.Integer ||
            dataType == OracleDataType.BinaryFloat ||
            dataType == OracleDataType.BinaryDouble;
    }

    /// <summary>
    /// LONG and LONG RAW cannot be compared in SQL.
    /// </summary>
    public static bool IsLongType(string value)
    {
        // Compares the trimmed text itself instead of parsing, so the two-word "LONG RAW" is
        // recognised. A null value counts as not LONG.
        var dataType = value?.Trim() ?? string.Empty;
        return dataType.Equals("LONG", StringComparison.OrdinalIgnoreCase) ||
            dataType.Equals("LONG RAW", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsDateTimeType(string value)
    {
        var dataType = DataTypeFromString(value);

        // "TIMESTAMP(6) WITH TIME ZONE" also maps here, since everything from the parenthesis on
        // is dropped.
        return
            dataType == OracleDataType.Timestamp;
    }

    public static bool IsDateType(string value)
    {
        var dataType = DataTypeFromString(value);

        return
            dataType == OracleDataType.Date;
    }

    public static int LengthFromDatabaseColumn(DatabaseColumn databaseColumn)
    {
        // Types not listed below, such as DATE, keep 32.
        var length = 32;

        switch (DataTypeFromString(databaseColumn.DataType))
        {
            case OracleDataType.Char:
            case OracleDataType.Varchar2:
            case OracleDataType.Varchar:
            case OracleDataType.Nchar:
            case OracleDataType.Nvarchar2:
            case OracleDataType.Clob:
            case OracleDataType.Long:
                length = databaseColumn.Length;
                break;

            case OracleDataType.Number:
            case OracleDataType.BinaryFloat:
            case OracleDataType.BinaryDouble:
                // Adds room for the scale and one more character: Length 10 and Scale 2 give 13.
                length = databaseColumn.Length + databaseColumn.Scale + 1;
                break;

            case OracleDataType.Float:
                // A FLOAT without a positive length falls back to 32.
                if (databaseColumn.Length >= 1)
                {
                    length = databaseColumn.Length;
                }
                else
                {
                    length = 32;
                }
                break;
        }

        return length;
    }
}
