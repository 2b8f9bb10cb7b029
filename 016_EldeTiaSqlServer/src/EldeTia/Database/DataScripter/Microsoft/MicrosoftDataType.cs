namespace EldeTia.Database.DataScripter.Microsoft
{
    /// <summary>
    ///     Microsoft Data Types
    /// </summary>
    /// <remarks>
    ///     From:
    ///     https://docs.microsoft.com/en-us/sql/t-sql/data-types/data-types-transact-sql
    /// </remarks>
    public enum MicrosoftDataType
    {
        // Characters
        Varchar,
        /// <summary>
        /// Member names must match SQL Server type names, ignoring case, because DataTypeFromString
        /// parses by name. Renaming a member breaks parsing of that type.
        /// </summary>
        Nvarchar,
        Char,
        Nchar,

        // Numerics
        Decimal,
        Numeric,
        Int,
        Text,
        Ntext,

        // Date and time
        Datetime,
        Datetime2,
        SmallDatetime,
        Datetimeoffset,
        Time,
        Date,

        Money,
        SmallMoney,

        // Others
        Bit,
        Bigint,
        Smallint,
        Tinyint,
        Float,
        Real
    }
}
