/*
 * Identifies a connection's database provider by matching its runtime class name, ignoring case,
 * so neither provider's types are needed here.
 */
using System;
using System.Data;

namespace EldeTia.Database.Extensions;

internal static class ConnectionExtensions
{
    internal static bool IsOracleConnection(this IDbConnection connection)
    {
        // Only the simple class name is compared, so any class called OracleConnection matches,
        // whatever its namespace.
        return connection.GetType().Name.Equals("OracleConnection", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsSqlServerConnection(this IDbConnection connection)
    {
        return connection.GetType().Name.Equals("SqlConnection", StringComparison.OrdinalIgnoreCase);
    }
}
