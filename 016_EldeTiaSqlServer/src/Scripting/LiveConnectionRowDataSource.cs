/*
 * Runs SQL text against one SqlConnection supplied by the caller and returns the result as a
 * DataTable, a string or nothing. Every execution goes through the Command and Read extension
 * methods.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates.Database;

namespace EldeTia.SqlServer.Scripting
{
    /// <summary>
    /// Row-data source backed by a caller-held connection. Callers own connection
    /// lifecycle - this class does NOT dispose the connection.
    /// </summary>
    public sealed partial class LiveConnectionRowDataSource : IRowDataSource
    {
        private readonly SqlConnection _connection;

        public LiveConnectionRowDataSource(SqlConnection connection)
        {
            ArgumentNullException.ThrowIfNull(connection);
            _connection = connection;
        }

        /// <summary>
        /// Builds the table query through MicrosoftQueryHelper with ordering requested, then runs
        /// it like any other query.
        /// </summary>
        public DataTable GetTableData(TableDefinition table, ISqlComponent component, bool excludeData)
        {
            var sql = MicrosoftQueryHelper.GetTableDataQuery(table, component, excludeData, orderBy: true);
            return ExecuteQuery(sql);
        }

        public DataTable ExecuteQuery(string sql)
        {
            var results = new DataTable();
            using var cmd = _connection.Command(sql);
            using var adapter = new SqlDataAdapter(cmd);
            cmd.Read(() => adapter.Fill(results));
            return results;
        }

        /// <summary>
        /// Returns null when the first column of the first row is not a string, for example a
        /// number or DBNull, and also when there are no rows.
        /// </summary>
        public string? ExecuteScalarString(string sql)
        {
            using var cmd = _connection.Command(sql);
            return cmd.Read(cmd.ExecuteScalar) as string;
        }

        public void ExecuteBuildTimeStatement(string sql)
        {
            using var cmd = _connection.Command(sql);
            cmd.CommandType = CommandType.Text;
            cmd.Read(cmd.ExecuteNonQuery);
        }
    }
}
