using EldeTia.Database.Helper;

namespace EldeTia.Oracle.Database;

/// <summary>
/// Builds the SQL that reads a table's column definitions from the Oracle data dictionary.
/// Subclasses turn its rows into column models.
/// </summary>
public abstract class BaseOracleTableBuilder
{    
    /// <summary>
    ///A string representing the SQL to be used to get the column definition for the table.
    /// </summary>
    /// <remarks>
    /// The SQL returns a result set with one row per column.
    /// Column 1 name = "COLUMN_NAME" -- name of the column
    /// Column 2 name = "DATA_TYPE" -- database data type
    /// Column 3 name = "PRIMARY_KEY" -- N for not primary, Y for primary
    /// </remarks>    
    protected static readonly string ColumnDefinitionSql  = @" 
            SELECT COL.COLUMN_NAME,
            COL.DATA_TYPE,
            DECODE(CCOL.COLUMN_NAME, NULL, 'N', 'Y') AS ""PRIMARY_KEY"",
            COL.CHAR_LENGTH AS ""LENGTH"", 
            COL.DATA_PRECISION AS ""PRECISION"",
            COL.DATA_SCALE AS ""SCALE""
            FROM ALL_TAB_COLUMNS COL
            LEFT JOIN ALL_CONSTRAINTS CONS 
            ON CONS.TABLE_NAME = COL.TABLE_NAME
            AND CONS.CONSTRAINT_TYPE = 'P'
            AND CONS.OWNER = COL.OWNER
            LEFT JOIN ALL_CONS_COLUMNS CCOL 
            ON CCOL.TABLE_NAME = COL.TABLE_NAME
            AND CCOL.COLUMN_NAME = COL.COLUMN_NAME
            AND CCOL.CONSTRAINT_NAME = CONS.CONSTRAINT_NAME
            AND CCOL.OWNER = COL.OWNER
            WHERE COL.TABLE_NAME = '{0}'
            AND COL.OWNER ='{1}'";

    /// <summary>
    /// Same result columns as ColumnDefinitionSql, but reads the USER_ views, so only tables owned
    /// by the connected user are seen and no owner filter is needed.
    /// </summary>
    protected static readonly string ColumnDefinitionSqlWithoutSchema  = @" 
            SELECT COL.COLUMN_NAME,
            COL.DATA_TYPE,
            DECODE(CCOL.COLUMN_NAME, NULL, 'N', 'Y') AS ""PRIMARY_KEY"",
            COL.CHAR_LENGTH AS ""LENGTH"", 
            COL.DATA_PRECISION AS ""PRECISION"",
            COL.DATA_SCALE AS ""SCALE""
            FROM USER_TAB_COLUMNS COL
            LEFT JOIN USER_CONSTRAINTS CONS 
            ON CONS.TABLE_NAME = COL.TABLE_NAME
            AND CONS.CONSTRAINT_TYPE = 'P'
            LEFT JOIN USER_CONS_COLUMNS CCOL 
            ON CCOL.TABLE_NAME = COL.TABLE_NAME
            AND CCOL.COLUMN_NAME = COL.COLUMN_NAME
            AND CCOL.CONSTRAINT_NAME = CONS.CONSTRAINT_NAME
            WHERE COL.TABLE_NAME = '{0}'";

    /// <summary>
    /// Table and schema are placed inside quoted literals, so each is escaped first. Names are
    /// matched exactly as stored in the dictionary, usually upper case.
    /// </summary>
    protected static string GetColumnDefinitionSql(string schema, string table)
    {
        // A null, empty or blank schema falls back to the current user's tables.
        if (string.IsNullOrWhiteSpace(schema))
            return string.Format(ColumnDefinitionSqlWithoutSchema, SqlLiteral.Escape(table));

        // The format slots are table then schema, matching {0} and {1} in ColumnDefinitionSql.
        return string.Format(ColumnDefinitionSql, SqlLiteral.Escape(table), SqlLiteral.Escape(schema));
    }
}
