/*
 * Lists SQL Server column types by family: character, numeric, date and time, money, and bit.
 */
namespace EldeTia.SqlServer.Scripting;

public enum MicrosoftDataType
{
    Varchar,
    Nvarchar,
    Char,
    Nchar,
    Decimal,
    Numeric,
    Int,
    Text,
    Ntext,
    Datetime,
    Datetime2,
    SmallDatetime,
    Datetimeoffset,
    Time,
    Date,
    Money,
    SmallMoney,
    Bit,
    Bigint,
    Smallint,
    Tinyint,
    Float,
    Real
}
