/*
 * Lists SQL Server column data types as an enum, ending with Other.
 */
using System;

namespace EldeTia.SqlServer.Scripting
{
    /// <summary>
    /// Members take implicit values counting up from zero, so inserting or reordering a member
    /// changes the numeric value of every member after it.
    /// </summary>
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
        Real,
        Uniqueidentifier,
        Binary,
        Varbinary,
        Image,
        Hierarchyid,
        Geography,
        Geometry,
        Json,
        Other
    }
}
