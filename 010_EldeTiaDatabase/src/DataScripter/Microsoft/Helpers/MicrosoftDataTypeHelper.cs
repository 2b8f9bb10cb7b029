/*
 * Converts a column's type text into a MicrosoftDataType value and answers questions about it.
 * DataTypeFromString is the single parsing step, and every check and the length calculation call
 * it first. Unparseable text therefore makes those methods throw rather than return false or a
 * default.
 */
using System;
using EldeTia.Database.Model;

namespace EldeTia.Database.DataScripter.Microsoft.Helpers
{
    public class MicrosoftDataTypeHelper
    {
        public MicrosoftDataTypeHelper()
        {
        }

        /// <summary>
        /// Trims the text, cuts off any parenthesised suffix, and parses the rest
        /// case-insensitively. For example, " nvarchar(50) " becomes "nvarchar", which maps to
        /// Nvarchar. Null or empty input leaves an empty string, so Enum.Parse throws, as it does
        /// for any name not in the enum.
        /// </summary>
        public static MicrosoftDataType DataTypeFromString(string value)
        {
            string type = string.Empty;

            if (!string.IsNullOrEmpty(value))
            {
                type = value.Trim();
            }

            int parenIndex = type.IndexOf("(", StringComparison.Ordinal);

            // The test uses greater than zero, so text that starts with "(" is left uncut and then
            // fails to parse.
            if (parenIndex > 0)
            {
                type = type.Substring(0, parenIndex);
            }

            return (MicrosoftDataType)Enum.Parse(typeof(MicrosoftDataType), type, true);
        }

        /// <summary>
        /// Only the ten listed enum members count as numeric. Every other parsed type returns
        /// false.
        /// </summary>
        public static bool IsNumericType(string value)
        {
            MicrosoftDataType typeFromCode = DataTypeFromString(value);

            switch (typeFromCode)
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
            }

            return false;
        }

        /// <summary>
        /// Datetime2 is excluded here because IsDateTime2Type checks it separately.
        /// </summary>
        public static bool IsDateTimeType(string value)
        {
            MicrosoftDataType typeFromCode = DataTypeFromString(value);

            switch (typeFromCode)
            {
                case MicrosoftDataType.Datetime:
                case MicrosoftDataType.SmallDatetime:
                    return true;
            }

            return false;
        }

        public static bool IsDateTime2Type(string value)
        {
            MicrosoftDataType typeFromCode = DataTypeFromString(value);

            switch (typeFromCode)
            {
                case MicrosoftDataType.Datetime2:
                    return true;
            }

            return false;
        }

        public static bool IsDateType(string value)
        {
            MicrosoftDataType typeFromCode = DataTypeFromString(value);

            switch (typeFromCode)
            {
                case MicrosoftDataType.Date:
                    return true;
            }

            return false;
        }

        public static bool IsTimeType(string value)
        {
            MicrosoftDataType typeFromCode = DataTypeFromString(value);

            switch (typeFromCode)
            {
                case MicrosoftDataType.Time:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Decimal-like types add Scale plus one to Length. For example, Length 10 and Scale 2
        /// gives 13. The integer types and Float use Length when it is at least 1; otherwise they
        /// use their fixed default.
        /// </summary>
        public static int LengthFromDatabaseColumn(DatabaseColumn databaseColumn)
        {
            MicrosoftDataType typeFromCode = DataTypeFromString(databaseColumn.DataType);

            switch (typeFromCode)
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
                    return databaseColumn.Length + databaseColumn.Scale + 1;

                case MicrosoftDataType.Int:
                case MicrosoftDataType.Float:
                    // A Length of 0 or a negative Length yields 32 here.
                    return databaseColumn.Length < 1 ? 32 : databaseColumn.Length;

                case MicrosoftDataType.Smallint:
                    return databaseColumn.Length < 1 ? 16 : databaseColumn.Length;

                case MicrosoftDataType.Tinyint:
                    return databaseColumn.Length < 1 ? 8 : databaseColumn.Length;

                case MicrosoftDataType.Bigint:
                    return databaseColumn.Length < 1 ? 64 : databaseColumn.Length;

                case MicrosoftDataType.Real:
                    // Real returns Length unchanged, with no default, so a Length of 0 stays 0.
                    return databaseColumn.Length;
            }

            // Any parsed type not listed above, such as Datetime or Date, falls through to 32.
            return 32;
        }
    }
}
