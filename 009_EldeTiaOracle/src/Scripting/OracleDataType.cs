/*
 * Lists the Oracle column data types that the scripting code can name, one member per type
 * keyword.
 */
namespace EldeTia.Oracle.Scripting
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
        Float,
        Integer,
    }
}
