/*
 * Reads one SQL Server table's column metadata from the INFORMATION_SCHEMA views and turns it into
 * a DatabaseTable holding one DatabaseColumn per result row. BuildTable accepts only an
 * SqlConnection. It runs a fixed parameterized query through a data adapter and maps each row,
 * using -1 wherever length, precision or scale is NULL. When no rows match, it returns null
 * instead of a table.
 */
using Catel.Logging;
using EldeTia.Database.Model;
using System;
using System.Data;
using System.Data.SqlClient;

namespace EldeTia.Database.Builder
{
    public class MircosoftTableBuilder : ITableBuilder
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MircosoftTableBuilder));

        /// <summary>
        /// The left join to primary-key constraint columns gives every column 'Y' or 'N'. Precision
        /// and scale are cast to INT so they read back as int?. There is no ORDER BY, so the column
        /// order is whatever the server returns.
        /// </summary>
        private const string sql = @" 
            SELECT COL.COLUMN_NAME,
            COL.DATA_TYPE, 
            CASE WHEN PK.COLUMN_NAME IS NOT NULL THEN 'Y' ELSE 'N' END AS [PRIMARY_KEY],
            COL.CHARACTER_MAXIMUM_LENGTH AS [LENGTH],
            CAST(COL.NUMERIC_PRECISION AS INT) AS [PRECISION],
            CAST(COL.NUMERIC_SCALE AS INT) AS [SCALE]
            FROM INFORMATION_SCHEMA.TABLES TAB
            INNER JOIN INFORMATION_SCHEMA.COLUMNS COL 
            ON TAB.TABLE_NAME = COL.TABLE_NAME 
            	AND TAB.TABLE_CATALOG = COL.TABLE_CATALOG
	            AND TAB.TABLE_SCHEMA = COL.TABLE_SCHEMA
            LEFT JOIN (
	            SELECT KU.TABLE_CATALOG, KU.TABLE_SCHEMA, KU.TABLE_NAME, KU.COLUMN_NAME
                FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS AS TC
                INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS KU
                ON TC.CONSTRAINT_TYPE = 'PRIMARY KEY' 
                AND TC.CONSTRAINT_CATALOG = KU.CONSTRAINT_CATALOG
                AND TC.CONSTRAINT_SCHEMA = KU.CONSTRAINT_SCHEMA
                AND TC.CONSTRAINT_NAME = KU.CONSTRAINT_NAME) PK 
            ON COL.TABLE_CATALOG = PK.TABLE_CATALOG
	            AND COL.TABLE_SCHEMA = PK.TABLE_SCHEMA
                AND COL.TABLE_NAME = PK.TABLE_NAME
                AND COL.COLUMN_NAME = PK.COLUMN_NAME
            WHERE COL.TABLE_NAME = @tableName
            AND TAB.TABLE_SCHEMA = @schemaName;";

        public DatabaseTable BuildTable(IDbConnection conn, string schema, string name)
        {
            var databaseTable = new DatabaseTable();
            databaseTable.Schema = schema;
            databaseTable.TableName = name;

            // A null conn also fails this pattern match, so it throws here, with null as the type
            // name.
            if (!(conn is SqlConnection sqlConn))
                throw Log.ErrorAndCreateException<ApplicationException>("转换失败：本实现仅支持{0}类型的连接", conn?.GetType().FullName);

            string sqlCmd = BuildSql(schema, name);
            DataTable dt = new DataTable();
            SqlCommand sqlCommand = new SqlCommand(sqlCmd, sqlConn);
            // A null name is sent as DBNull, and an equality test against NULL matches no row, so
            // the method returns null below.
            sqlCommand.Parameters.AddWithValue("@tableName", (object)name ?? DBNull.Value);
            sqlCommand.Parameters.AddWithValue("@schemaName", (object)schema ?? DBNull.Value);
            using (SqlDataAdapter sqlda = new SqlDataAdapter(sqlCommand))
            {
                // Fill opens a closed connection and closes it again afterwards, and leaves an
                // already open connection open.
                sqlda.Fill(dt);
            }
            // The Oracle builder returns a table with no columns in this case, but this one
            // returns null.
            if (dt.Rows.Count == 0) return null;

            foreach (DataRow dr in dt.Rows) {
                string columnName = Convert.ToString(dr["COLUMN_NAME"]);
                string dataType = Convert.ToString(dr["DATA_TYPE"]);
                string isPrimary = Convert.ToString(dr["PRIMARY_KEY"]);

                DatabaseColumn column = new DatabaseColumn
                {
                    Name = columnName,
                    DataType = dataType,
                    Length = dr.Field<int?>("LENGTH") ?? -1,
                    Precision = dr.Field<int?>("PRECISION") ?? -1,
                    Scale = dr.Field<int?>("SCALE") ?? -1,
                    PrimaryKey = "Y".Equals(isPrimary)
                };
                databaseTable.Columns.Add(column);
            }
            return databaseTable;
        }

        /// <summary>
        /// Both arguments are ignored and the same query is always returned, because the filter
        /// values travel as parameters.
        /// </summary>
        private string BuildSql(string schema, string name)
        {
            return sql;
        }
    }
}
