/*
 * Enumerates Oracle column data types: character and numeric kinds, dates, LOBs, row identifiers,
 * XML and LONG.
 */
namespace EldeTia.Oracle.Common.Scripting
{
    public enum OracleDataType
    {
        Char,
        Varchar2,
        Varchar,
        Nchar,
        Nvarchar2,
        Number,
        BinaryFloat,
        BinaryDouble,
        Date,
        Timestamp,
        Clob,
        Nclob,
        Rowid,
        Urowid,
        XmlType,
        Long,
        Float
    }
}
