/*
 * Builds a DatabaseTable from Oracle's data dictionary. It runs the inherited column-definition
 * query for one table and maps each result row to a DatabaseColumn.
 */
using System.Data;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;

using EldeTia.Common.Logging;
using EldeTia.Database.Builder;
using EldeTia.Templates.Database;


namespace EldeTia.Oracle.Database;

public class OracleTableBuilder : BaseOracleTableBuilder, IOracleTableBuilder
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Accepts only an OracleConnection; any other type is logged and raises ApplicationException.
    /// A blank schema switches the query to the current user's USER_ views.
    /// </summary>
    public DatabaseTable BuildTable(IDbConnection conn, string schema, string name)
    {
        // build a single table definition from 
        // a database connection to Oracle

        DatabaseTable table = new DatabaseTable
        {
            Schema = schema,
            TableName = name
        };

        if (conn is not OracleConnection oracleConnection)
        {
            string connName = conn?.GetType().FullName ?? "null";
            string error = $"Unexpected Connection Type: {connName}";

            Log.LogError(error);
            throw new ApplicationException(error);
        }

        string sql = GetColumnDefinitionSql(schema, name);
        DataTable dt = new DataTable();

        // DataAdapter.Fill opens the connection if it is closed and closes it again afterwards.
        using (OracleDataAdapter da = new OracleDataAdapter(new OracleCommand(sql, oracleConnection)))
        {
            da.Fill(dt);
        }

        foreach (DataRow row in dt.Rows)
        {
            string columnName = Convert.ToString(row["COLUMN_NAME"]) ?? String.Empty;
            string dataType = Convert.ToString(row["DATA_TYPE"]) ?? String.Empty;
            string primaryKey = Convert.ToString(row["PRIMARY_KEY"]) ?? String.Empty;

            // A null LENGTH, PRECISION or SCALE becomes -1; for example, a null DATA_PRECISION
            // yields Precision -1. PrimaryKey is true only for the exact value "Y".
            DatabaseColumn column = new DatabaseColumn {
                Name = columnName,
                DataType = dataType,
                Length = Convert.ToInt32(row.Field<decimal?>("LENGTH") ?? -1),
                Precision = Convert.ToInt32(row.Field<decimal?>("PRECISION") ?? -1),
                Scale = Convert.ToInt32(row.Field<decimal?>("SCALE") ?? -1),
                PrimaryKey = "Y".Equals(primaryKey)
            };

            table.Columns.Add(column);
        }

        return table;
    }
}
