/*
 * Names SQL Server column types, from character and exact numeric through text, date/time, money,
 * bit, integer and floating-point kinds.
 */
namespace EldeTia.Database.DataScripter.Microsoft
{
    /// <summary>
    /// Microsoft数据类型
    /// </summary>
    public enum MicrosoftDataType
    {
        Varchar, Nvarchar, Char, Nchar,
        Decimal, Numeric,
        Int, Text, Ntext,
        Datetime, Datetime2, SmallDatetime, Datetimeoffset, Time, Date,
        Money, SmallMoney,
        Bit,
        Bigint, Smallint, Tinyint,
        Float, Real
    }
}
