using System.Data;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates.Database;
using Microsoft.Data.SqlClient;

namespace EldeTia.SqlServer.Scripting
{
    /// <remarks>
    /// The supplied connection is caller-owned and is not closed or disposed
    /// by this instance; it must already be open when the instance is used.
    /// </remarks>
    public sealed partial class LiveConnectionRowDataSource : IRowDataSource
    {
        public LiveConnectionRowDataSource(SqlConnection connection)
        {
            // Only null is rejected here; an open connection is assumed rather than checked.
            ArgumentNullException.ThrowIfNull(connection, nameof(connection));
            _connection = connection;
        }

        public DataTable GetTableData(TableDefinition table, ISqlComponent component, bool excludeData)
        {
            string sql = MicrosoftQueryHelper.GetTableDataQuery(table, component, excludeData);
            return ExecuteQuery(sql);
        }

        /// <remarks>
        /// Returns an empty <see cref="DataTable"/> when the query returns no rows.
        /// </remarks>
        public DataTable ExecuteQuery(string sql)
        {
            var dataTable = new DataTable();
            // The query runs on the caller's connection without a transaction of its own.
            using (var command = new SqlCommand(sql, _connection))
            using (var adapter = new SqlDataAdapter(command))
            {
                // The adapter opens a closed connection for the fill and closes it again, but an
                // open connection is left open.
                adapter.Fill(dataTable);
                return dataTable;
            }
        }

        /// <remarks>
        /// Returns null when the query returns no rows (e.g. the object does not exist).
        /// </remarks>
        public string? ExecuteScalarString(string sql)
        {
            using (var command = new SqlCommand(sql, _connection))
            {
                // A NULL or non-string first column also comes back as null, because the "as" cast
                // yields null for anything that isn't a string.
                return command.ExecuteScalar() as string;
            }
        }

        /// <remarks>
        /// The statement is executed directly against the live connection.
        /// </remarks>
        public void ExecuteBuildTimeStatement(string sql)
        {
            using (var command = new SqlCommand(sql, _connection))
            {
                command.CommandType = CommandType.Text;
                // No transaction is started here, so the statement runs in whatever transaction
                // state the caller's connection is in.
                command.ExecuteNonQuery();
            }
        }
    }
}
