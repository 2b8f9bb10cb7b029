/*
 * Reads an Oracle table's column metadata from the ALL_* dictionary views into a DatabaseTable.
 * BuildTable accepts only an OracleConnection and asks BuildSql for a query with or without an
 * owner filter. It adds the matching named parameters and fills a DataTable ordered by COLUMN_ID.
 * Numeric metadata comes back as decimal and is converted to int, with -1 for NULL. An unknown
 * table gives a table with an empty column list, not null.
 */
using Catel.Logging;
using EldeTia.Database.Model;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Data;

namespace EldeTia.Database.Builder
{
    public class OracleTableBuilder : ITableBuilder
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(OracleTableBuilder));

        /// <summary>
        /// The subquery pairs each primary-key constraint with its columns by constraint and table
        /// name. The outer join on owner, table and column then marks key columns 'Y'.
        /// </summary>
        private static readonly string sql = @" 
            SELECT COL.COLUMN_NAME,
            COL.DATA_TYPE,
            CASE WHEN PK.COLUMN_NAME IS NOT NULL THEN 'Y' ELSE 'N' END AS PRIMARY_KEY,
            COL.CHAR_LENGTH AS LENGTH,
            COL.DATA_PRECISION AS PRECISION,
            COL.DATA_SCALE AS SCALE
  	        FROM ALL_TABLES TAB
            INNER JOIN ALL_TAB_COLUMNS COL 
            ON TAB.OWNER = COL.OWNER
            AND TAB.TABLE_NAME = COL.TABLE_NAME
  	        LEFT JOIN (SELECT T.CONSTRAINT_NAME, T.TABLE_NAME, T.OWNER, T.COLUMN_NAME
    	        FROM ALL_CONSTRAINTS C
    	        INNER JOIN ALL_CONS_COLUMNS T ON C.CONSTRAINT_TYPE = 'P'
        	        AND C.CONSTRAINT_NAME = T.CONSTRAINT_NAME
        	        AND C.TABLE_NAME = T.TABLE_NAME) PK 
  	        ON COL.OWNER = PK.OWNER
                AND COL.TABLE_NAME = PK.TABLE_NAME
                AND COL.COLUMN_NAME = PK.COLUMN_NAME
            WHERE COL.TABLE_NAME = :tableName
            AND COL.OWNER = :ownerName
            ORDER BY COL.COLUMN_ID";

        /// <summary>
        /// Without an owner filter, this matches the table name in every schema the account can
        /// see. Same-named tables in several owners therefore merge their columns into one result.
        /// </summary>
        private static readonly string sqlNoSchema = @" 
            SELECT COL.COLUMN_NAME,
            COL.DATA_TYPE,
            CASE WHEN PK.COLUMN_NAME IS NOT NULL THEN 'Y' ELSE 'N' END AS PRIMARY_KEY,
            COL.CHAR_LENGTH AS LENGTH,
            COL.DATA_PRECISION AS PRECISION,
            COL.DATA_SCALE AS SCALE
  	        FROM ALL_TABLES TAB
            INNER JOIN ALL_TAB_COLUMNS COL 
            ON TAB.OWNER = COL.OWNER
            AND TAB.TABLE_NAME = COL.TABLE_NAME
  	        LEFT JOIN (SELECT T.CONSTRAINT_NAME, T.TABLE_NAME, T.OWNER, T.COLUMN_NAME
    	        FROM ALL_CONSTRAINTS C
    	        INNER JOIN ALL_CONS_COLUMNS T ON C.CONSTRAINT_TYPE = 'P'
        	        AND C.CONSTRAINT_NAME = T.CONSTRAINT_NAME
        	        AND C.TABLE_NAME = T.TABLE_NAME) PK 
  	        ON COL.OWNER = PK.OWNER
                AND COL.TABLE_NAME = PK.TABLE_NAME
                AND COL.COLUMN_NAME = PK.COLUMN_NAME
            WHERE COL.TABLE_NAME = :tableName 
            ORDER BY COL.COLUMN_ID";

        public DatabaseTable BuildTable(IDbConnection conn, string schema, string name)
        {
            var databaseTable = new DatabaseTable
            {
                Schema = schema,
                TableName = name
            };

            // A null conn fails this match too and throws, with null as the type name.
            if (!(conn is OracleConnection sqlConn))
                throw Log.ErrorAndCreateException<ApplicationException>("转换失败：本实现仅支持{0}类型的连接", conn?.GetType().FullName);

            string sqlCmd = BuildSql(schema, name);
            DataTable dt = new DataTable();

            OracleCommand oracleCommand = new OracleCommand(sqlCmd, sqlConn);
            // ODP.NET binds parameters by position unless this is set. Named binding lets
            // :tableName and :ownerName match regardless of the order they were added.
            oracleCommand.BindByName = true;
            oracleCommand.Parameters.Add(new OracleParameter("tableName", (object)name ?? DBNull.Value));
            // ownerName is added only when the schema is non-blank, the same test BuildSql uses to
            // pick sqlNoSchema, which has no :ownerName placeholder.
            if (!string.IsNullOrWhiteSpace(schema))
            {
                oracleCommand.Parameters.Add(new OracleParameter("ownerName", schema));
            }
            
            using (OracleDataAdapter sqlda = new OracleDataAdapter(oracleCommand))
            {
                sqlda.Fill(dt);
            }

            // There is no empty check, so zero rows yield the table with no columns.
            foreach (DataRow dr in dt.Rows)
            {
                string columnName = Convert.ToString(dr["COLUMN_NAME"]); //列名
                string dataType = Convert.ToString(dr["DATA_TYPE"]);  //数据类型
                string isPrimary = Convert.ToString(dr["PRIMARY_KEY"]);

                DatabaseColumn column = new DatabaseColumn
                {
                    Name = columnName,
                    DataType = dataType,
                    Length = Convert.ToInt32(dr.Field<decimal?>("LENGTH") ?? decimal.MinusOne),
                    Precision = Convert.ToInt32(dr.Field<decimal?>("PRECISION") ?? decimal.MinusOne),
                    Scale = Convert.ToInt32(dr.Field<decimal?>("SCALE") ?? decimal.MinusOne),
                    PrimaryKey = "Y".Equals(isPrimary)
                };
                databaseTable.Columns.Add(column);
            }
            return databaseTable;
        }

        /// <summary>
        /// 构建Sql；如未指定模式，直接使用当前账户常规视图
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private string BuildSql(string schema, string name)
        {
            // A schema that is empty or only whitespace counts as absent.
            if (string.IsNullOrWhiteSpace(schema))
            {
                return sqlNoSchema;
            }
            return sql;
        }
    }
}
