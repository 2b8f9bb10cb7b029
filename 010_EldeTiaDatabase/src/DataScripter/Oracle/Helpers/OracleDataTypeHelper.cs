using EldeTia.Database.Model;
using System;

namespace EldeTia.Database.DataScripter.Oracle.Helpers
{
    public class OracleDataTypeHelper
    {
        /// <summary>
        /// Contructor.
        /// </summary>
        public OracleDataTypeHelper()
        {

        }

        /// <summary>
        /// Convert string to enum.
        /// </summary>
        /// <param name="value">String containing datatype.</param>
        /// <returns>Enum.</returns>
        public static OracleDataType DataTypeFromString(string value)
        {
            string dataType = string.Empty;

            // A null value would make Trim throw, so it falls through as an empty string and the
            // parse below rejects it instead.
            if (!string.IsNullOrEmpty(value))
            {
                dataType = value.Trim();
            }

            int idx = dataType.IndexOf("(", StringComparison.Ordinal);

            // Only a bracket after at least one character cuts the name, so "NUMBER(10,2)" becomes
            // "NUMBER"; a leading bracket leaves the string whole and it fails to parse.
            if (idx > 0)
            {
                dataType = dataType.Substring(0, idx);
            }

            // Enum.Parse ignores case here, so "VARCHAR2" and "varchar2" both match. It throws
            // ArgumentException on an empty string or a name with no matching member, which
            // includes null or blank input and multi-word types such as "TIMESTAMP WITH TIME
            // ZONE".
            return (OracleDataType)Enum.Parse(typeof(OracleDataType), dataType, true);
        }

        /// <summary>
        /// Check if extracted type is numeric.
        /// </summary>
        /// <param name="value">String containing datatype.</param>
        public static bool IsNumericType(string value)
        {
            OracleDataType dataType = DataTypeFromString(value);

            switch (dataType)
            {
                case OracleDataType.Number:
                case OracleDataType.Float:
                case OracleDataType.BinaryDouble:
                case OracleDataType.BinaryFloat:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Check if extracted type is datetime.
        /// </summary>
        /// <param name="value">String containing datatype.</param>
        public static bool IsDateTimeType(string value)
        {
            OracleDataType dataType = DataTypeFromString(value);

            // Only Timestamp counts here; Date is reported separately by IsDateType.
            switch (dataType)
            {
                case OracleDataType.Timestamp:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Check if extracted type is date.
        /// </summary>
        /// <param name="value">String containing datatype.</param>
        public static bool IsDateType(string value)
        {
            OracleDataType dataType = DataTypeFromString(value);

            switch (dataType)
            {
                case OracleDataType.Date:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Get length from database column.
        /// </summary>
        public static int LengthFromDatabaseColumn(DatabaseColumn databaseColumn)
        {
            OracleDataType dataType = DataTypeFromString(databaseColumn.DataType);

            switch (dataType)
            {
                case OracleDataType.Char:
                case OracleDataType.Varchar2:
                case OracleDataType.Varchar:
                case OracleDataType.Nchar:
                case OracleDataType.Nvarchar2:
                case OracleDataType.Clob:
                case OracleDataType.Long:
                    return databaseColumn.Length;

                // Length plus scale plus one character
                case OracleDataType.Number:
                case OracleDataType.BinaryFloat:
                case OracleDataType.BinaryDouble:
                    // Room for a sign or decimal point: a column of length 10 and scale 2 gives 10
                    // + 2 + 1 = 13.
                    return databaseColumn.Length + databaseColumn.Scale + 1;

                case OracleDataType.Float:
                    // A zero or negative length counts as unknown and falls back to the same 32
                    // used for other types.
                    return databaseColumn.Length < 1 ? 32 : databaseColumn.Length;
            }

            // Default length for all other types
            return 32;
        }
    }
}
