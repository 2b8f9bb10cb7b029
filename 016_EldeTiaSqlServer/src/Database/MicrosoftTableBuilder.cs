/*
 * Reads a table's column definitions from SQL Server's INFORMATION_SCHEMA views and turns them
 * into a DatabaseTable. BuildTable requires a SqlConnection and runs the parameterized query for
 * one schema and table name. It fills a DataTable from the query and maps each row to a
 * DatabaseColumn with its data type, size fields and primary-key flag.
 */
using EldeTia.Common.Logging;
using EldeTia.Database.Builder;
using EldeTia.Templates.Database;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;

namespace EldeTia.SqlServer.Database
{
    public class MicrosoftTableBuilder : IMicrosoftTableBuilder
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Primary key columns are found by joining constraints on catalog, schema and constraint name; the outer join
        /// also checks catalog, schema and table.
        /// </summary>
        private const string TableColumnDefinitionSql = @" 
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

        /// <summary>Retrieves all columns as defined in Source database.</summary>
        public DatabaseTable? BuildTable(IDbConnection conn, string schema, string name)
        {
            // The table is created up front with the requested schema and name, and columns are
            // appended to it in the order the query returns them.
            var table = new DatabaseTable()
            {
                Schema = schema,
                TableName = name
            };

            // Any other IDbConnection type, and a null connection, is logged and rejected with
            // ApplicationException; a null connection is reported as "null" in the message.
            if (conn is not SqlConnection sqlConn)
            {
                var message = $"Unexpected Connection Type: {conn?.GetType().FullName ?? "null"}";
                Log.LogError(message);
                throw new ApplicationException(message);
            }

            var dt = new DataTable();
            // Schema and table name are bound as parameters rather than written into the SQL text.
            using var command = new SqlCommand(TableColumnDefinitionSql, sqlConn);
            command.Parameters.AddWithValue("@tableName", name);
            command.Parameters.AddWithValue("@schemaName", schema);
            using (var adapter = new SqlDataAdapter(command))
            {
                // SqlDataAdapter.Fill opens a closed connection and closes it again afterwards,
                // while an already open connection is left open.
                adapter.Fill(dt);
            }
                
            // No rows means no columns matched that schema and table name, so callers get null
            // rather than a table with no columns.
            if (dt.Rows.Count == 0)
                return null;

            foreach (DataRow dr in dt.Rows)
            {
                var columnName = Convert.ToString(dr["COLUMN_NAME"]) ?? string.Empty;
                var columnType = Convert.ToString(dr["DATA_TYPE"]) ?? string.Empty;
                var primaryKey = Convert.ToString(dr["PRIMARY_KEY"]) ?? string.Empty;
                // Missing sizes become -1, because a DBNull or any value that is not a boxed int
                // fails the `as int?` test. That is why the query casts PRECISION and SCALE to
                // INT. PrimaryKey is true only for the exact 'Y' that the CASE expression writes.
                var column = new DatabaseColumn
                {
                    Name = columnName,
                    DataType = columnType,
                    Length = dr["LENGTH"] as int? ?? -1,
                    Precision = dr["PRECISION"] as int? ?? -1,
                    Scale = dr["SCALE"] as int? ?? -1,
                    PrimaryKey = "Y".Equals(primaryKey)
                };
                table.Columns.Add(column);
            }

            return table;
        }
    }
}
