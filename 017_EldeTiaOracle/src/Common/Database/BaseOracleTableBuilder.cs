/*
 * Supplies derived table builders with a query that lists a table's columns with data type,
 * length, precision, scale and a Y/N primary-key flag. It reads the ALL_ dictionary views filtered
 * by owner when a schema is given, and the USER_ views otherwise.
 */
namespace EldeTia.Oracle.Common.Database
{
    public abstract class BaseOracleTableBuilder
    {
        /// <summary>
        /// string.Format fills {0} with the table and {1} with the owner. The LEFT JOINs keep
        /// non-key columns, which get 'N' from DECODE because their CCOL match is null.
        /// </summary>
        protected static readonly string ColumnDefinitionSql = 
            @" 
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
        /// The USER_ views cover only the current user's objects, so no owner filter is needed.
        /// </summary>
        protected static readonly string ColumnDefinitionSqlWithoutSchema =
            @" 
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

        protected string GetColumnDefinitionSql(string schema, string table)
        {
            // Quotes are doubled, so O'X becomes O''X inside the literal; a null table formats as
            // an empty string. Names are not upper-cased here and must match the dictionary's
            // stored case.
            string safeTable = table?.Replace("'", "''");

            if (string.IsNullOrWhiteSpace(schema))
            {
                return string.Format(ColumnDefinitionSqlWithoutSchema, safeTable);
            }

            return string.Format(ColumnDefinitionSql, safeTable, schema.Replace("'", "''"));
        }
    }
}
