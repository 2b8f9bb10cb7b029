using System.Data;
using EldeTia.Common.Utils;
using EldeTia.SqlServer.Scripting.Helpers;

namespace EldeTia.SqlServer.Scripting.Helpers
{
    /// <summary>
    /// Switches the active database of a <see cref="IDbConnection"/> to the target of a template
    /// database expression (which may yield the current database), and restores the original
    /// database when the scope is disposed.
    /// </summary>
    public sealed class DatabaseContextScope : IDisposable
    {
        /// <summary>
        /// Null in both fields marks a no-op scope; Dispose only restores when both are set.
        /// </summary>
        private readonly IDbConnection? _connection;
        private readonly string? _originalDatabase;

        /// <summary>The resolved database this scope switched the connection to.</summary>
        public string TargetDatabase { get; }

        private DatabaseContextScope(string targetDatabase, IDbConnection? connection, string? originalDatabase)
        {
            TargetDatabase = targetDatabase;
            _connection = connection;
            _originalDatabase = originalDatabase;
        }

        /// <summary>
        /// Resolves <paramref name="databaseExpression"/> against the connection's current
        /// database and switches the connection to the result. When the expression resolves to the current
        /// database the returned scope is a no-op. Throws if the expression cannot be resolved or
        /// the connection cannot switch to the target database.
        /// </summary>
        public static DatabaseContextScope Enter(IDbConnection conn, string databaseExpression)
        {
            // Captured before the switch so Dispose can return to it and so the resolver resolves
            // relative to it.
            var sourceDatabase = conn.Database;

            var resolved = DatabaseNameResolver.Resolve(databaseExpression, sourceDatabase);
            if (resolved.IsFailed)
                throw new System.ApplicationException(
                    $"Failed to resolve template database expression '{databaseExpression}' against connection database '{sourceDatabase}': " +
                    string.Join("; ", resolved.Errors.Select(e => e.Message)));

            var targetDatabase = resolved.Value;

            // Ordinal comparison: a name differing only in case still triggers ChangeDatabase
            // rather than a no-op scope.
            if (string.Equals(targetDatabase, sourceDatabase, StringComparison.Ordinal))
                return new DatabaseContextScope(targetDatabase, null, null);   // no-op scope

            try
            {
                conn.ChangeDatabase(targetDatabase);
            }
            catch (System.Exception ex)
            {
                throw new System.ApplicationException(
                    $"Failed to switch to database '{targetDatabase}' (resolved from '{databaseExpression}' against '{sourceDatabase}'): {ex.Message}", ex);
            }

            // Only reached after ChangeDatabase succeeded, so a failed switch never yields a scope
            // that would restore.
            return new DatabaseContextScope(targetDatabase, conn, sourceDatabase);
        }

        public void Dispose()
        {
            // No-op scopes from Enter hold neither connection nor original name, so there is
            // nothing to restore.
            if (_connection is null || _originalDatabase is null)
                return;

            try
            {
                _connection.ChangeDatabase(_originalDatabase);
            }
            catch (System.Exception)
            {
                // Best-effort restore; do not mask the original exception flowing from the using block.
            }
        }
    }
}
