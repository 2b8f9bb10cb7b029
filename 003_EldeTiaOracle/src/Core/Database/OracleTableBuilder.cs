/*
 * Reads the column metadata of one Oracle table into a DatabaseTable. BuildTable accepts only an
 * OracleConnection and runs the SQL that GetColumnDefinitionSql returns for the schema and name.
 * It fills a DataTable with the result and turns each row into a DatabaseColumn, in the order the
 * rows arrive. The query result must supply the columns COLUMN_NAME, DATA_TYPE, PRIMARY_KEY,
 * LENGTH, PRECISION and SCALE.
 */
using System;
using System.Data;
using EldeTia.Core.Logging;
using EldeTia.Database.Builder;
using EldeTia.Database.Model;
using EldeTia.Oracle.Common.Database;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Oracle.Core.Database
{
    public class OracleTableBuilder : BaseOracleTableBuilder, IOracleTableBuilder
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Build the table definition for a table in a database
        /// </summary>
        /// <param name="conn">Database connection</param>
        /// <param name="schema">Database schema</param>
        /// <param name="name">Database table name</param>
        /// <returns>A DatabaseTable filled with metadata</returns>
        public DatabaseTable BuildTable(IDbConnection conn, string schema, string name)
        {
            var retVal = new DatabaseTable
            {
                Schema = schema,
                TableName = name
            };

            // Any other connection type, or null, is logged and rejected with ApplicationException
            // before any query runs.
            var connection = conn as OracleConnection;
            if (connection == null)
            {
                var connType = conn?.GetType().FullName ?? "null";
                var msg = "Unexpected Connection Type: " + connType;
                Log.LogError(msg);
                throw new ApplicationException(msg);
            }

            var sqlString = GetColumnDefinitionSql(schema, name);

            var results = new DataTable();
            using (var da = new OracleDataAdapter(new OracleCommand(sqlString, connection)))
            {
                da.Fill(results);
            }

            // An empty result is not an error: it returns a table whose Columns list is empty.
            foreach (DataRow result in results.Rows)
            {
                var columnName = Convert.ToString(result["COLUMN_NAME"]);
                var dataType = Convert.ToString(result["DATA_TYPE"]);
                // Convert.ToString turns a DBNull into an empty string, so a NULL PRIMARY_KEY
                // simply compares unequal to "Y".
                var primaryKey = Convert.ToString(result["PRIMARY_KEY"]);

                // A NULL LENGTH, PRECISION or SCALE becomes -1. For example, a column with no
                // scale gets Scale = -1 rather than 0. PrimaryKey is true only for the exact
                // string "Y", so "y" or an empty value gives false.
                var column = new DatabaseColumn
                {
                    Name = columnName,
                    DataType = dataType,
                    Length = Convert.ToInt32(result.Field<decimal?>("LENGTH") ?? -1),
                    Precision = Convert.ToInt32(result.Field<decimal?>("PRECISION") ?? -1),
                    Scale = Convert.ToInt32(result.Field<decimal?>("SCALE") ?? -1),
                    PrimaryKey = "Y".Equals(primaryKey)
                };

                retVal.Columns.Add(column);
            }

            return retVal;
        }
    }
}
