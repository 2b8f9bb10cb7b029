/*
 * Names Oracle column types covering character, numeric, floating, date/time, large-object,
 * row-id, XML and LONG kinds.
 */
namespace EldeTia.Database.DataScripter.Oracle
{
    /// <summary>
    /// Oracle数据类型
    /// </summary>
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
        Date, Timestamp,
        Clob, Nclob,
        Rowid, Urowid,
        XmlType,
        Long,

        Float
    }
}
