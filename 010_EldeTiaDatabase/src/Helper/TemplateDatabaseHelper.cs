using System.Data;
using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Templates;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Helper;

/// <summary>
/// Resolves a template's <c>Database</c> override against the connection
/// database.
/// </summary>
/// <remarks>
/// The override is only supported on SQL Server; on other vendors it is
/// logged and ignored.
/// </remarks>
public static class TemplateDatabaseHelper
{
    private static readonly Microsoft.Extensions.Logging.ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Returns query text with the template-wide <c>Database</c> expression
    /// applied as a SQL Server <c>USE</c> prelude.
    /// </summary>
    public static string PrepareQuery( IDatabaseSession session, IEldeTiaTemplate template, string query )
    {
        // With no override there is no vendor check and no warning.
        if (string.IsNullOrWhiteSpace( template.Database ))
        {
            return query;
        }

        // On other vendors the warning is logged on every call and the query is returned
        // unchanged.
        if (!IsOverrideSupported( session.DatabaseVendor, template ))
        {
            return query;
        }

        // The connection is opened only after both checks pass, to read the current database name.
        string connectionDatabase = GetConnectionDatabase( session );
        string resolvedDatabase = ResolveOrThrow( template.Database, connectionDatabase, template );

        // The comparison is ordinal, so a connection on "Sales" resolved to "sales" still gets a
        // USE prelude.
        if (string.Equals( resolvedDatabase, connectionDatabase, StringComparison.Ordinal ))
        {
            return query;
        }

        // A closing bracket is doubled inside the brackets, so a]b is written as [a]]b]. USE and
        // the query go out as one batch.
        return $"USE [{resolvedDatabase.Replace( "]", "]]" )}];{Environment.NewLine}{query}";
    }

    /// <summary>
    /// Returns the resolved template-wide <c>Database</c> target, or null when
    /// there is no usable override (unset, unsupported vendor, or resolution
    /// onto the connection database).
    /// </summary>
    public static string? ResolveQueryDatabase( IDatabaseSession session, IEldeTiaTemplate template, string connectionDatabase )
    {
        if (string.IsNullOrWhiteSpace( template.Database ))
        {
            return null;
        }

        if (!IsOverrideSupported( session.DatabaseVendor, template ))
        {
            return null;
        }

        // Unlike PrepareQuery, the connection database comes from the caller, so no connection is
        // opened here.
        string resolvedDatabase = ResolveOrThrow( template.Database, connectionDatabase, template );

        return string.Equals( resolvedDatabase, connectionDatabase, StringComparison.Ordinal )
            ? null
            : resolvedDatabase;
    }

    private static bool IsOverrideSupported( DatabaseVendor vendor, IEldeTiaTemplate template )
    {
        if (vendor == DatabaseVendor.Microsoft)
        {
            return true;
        }

        Log.LogWarning(
            "Template '{Template}' specifies a Database override ('{Database}'), which is only supported on SQL Server and will be ignored",
            template.Name,
            template.Database );

        return false;
    }

    private static string GetConnectionDatabase( IDatabaseSession session )
    {
        using System.Data.Common.DbConnection connection = session.GetConnection();
        return connection.Database;
    }

    private static string ResolveOrThrow( string expression, string connectionDatabase, IEldeTiaTemplate template )
    {
        FluentResults.Result<string> result = DatabaseNameResolver.Resolve( expression, connectionDatabase );

        // Every resolver error is joined with "; " into one exception, so no partial or empty name
        // is ever used.
        if (result.IsFailed)
        {
            string reasons = string.Join( "; ", result.Errors.Select( e => e.Message ) );
            throw new InvalidOperationException(
                $"Template '{template.Name}': failed to resolve Database expression '{expression}' against connection database '{connectionDatabase}': {reasons}" );
        }

        return result.Value;
    }
}
