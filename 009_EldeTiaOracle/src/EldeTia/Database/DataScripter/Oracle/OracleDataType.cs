namespace  EldeTia.Database.DataScripter.Oracle
{

    /// <summary>
    /// Represents an Oracle Data Type for use when creating data scripts.
    /// </summary>
    public enum OracleDataType
    {
        /// <summary>
        /// Character Data Type
        /// </summary>
        Char,
        /// <summary>
        /// Variable Length Character Data Type
        /// </summary>
        Varchar2,
        /// <summary>
        /// Obsolete Variable Length Character Data Type
        /// </summary>
        Varchar,
        /// <summary>
        /// Fixed Length Unicode Char Data Type
        /// </summary>
        Nchar,
        /// <summary>
        /// Variable Length Unicode Char Data Type
        /// </summary>
        Nvarchar2,
        /// <summary>
        /// Numeric Data Type
        /// </summary>
        Number,
        /// <summary>
        /// IEEE 754 Single Precision Decimal Data Type
        /// </summary>
        BinaryFloat,
        /// <summary>
        /// IEEE 754 Double Precision Decimal Data Type
        /// </summary>
        BinaryDouble,
        /// <summary>
        /// Date Data Type
        /// </summary>
        Date,
        /// <summary>
        /// Date and Time Data Type
        /// </summary>
        Timestamp,
        /// <summary>
        /// Character Large Object Data Type
        /// </summary>
        Clob,
        /// <summary>
        /// Large object, row address, XML, legacy long and float types that can appear in data
        /// scripts. The member names here are spelled differently from the lowercase "xmltype" and
        /// uppercase "XMLTYPE" strings that the XML column code compares against.
        /// </summary>
        Nclob,
        Rowid,
        Urowid,
        XmlType,
        Long,
        Float
    }
}
