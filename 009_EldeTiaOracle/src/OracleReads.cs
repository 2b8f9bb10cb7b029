using System.Data;
using EldeTia.Common;
using EldeTia.Common.Exceptions;
using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Oracle;

/// <summary>
/// Helpers for Oracle schema reads that arm the client-enforced
/// call timeout.
/// </summary>
public static class OracleReads
{
    /// <summary>
    /// Oracle's "fetch all LONG values" setting. Each command that selects a LONG column
    /// must set this itself.
    /// </summary>
    internal const int WholeLongValues = -1;

    /// <summary>
    /// A command whose <c>CommandTimeout</c> is already armed, for statements the timed
    /// read helpers do not cover.
    /// </summary>
    internal static OracleCommand Command(string sql, OracleConnection connection)
        => new(sql, connection) {
            CommandTimeout = DatabaseReads.CommandTimeoutSeconds,
            InitialLONGFetchSize = WholeLongValues
        };

    /// <summary>
    /// Arms an existing command's client-enforced <c>CommandTimeout</c>.
    /// </summary>
    internal static T WithTimeout<T>(T command) where T : IDbCommand {
        // Overwrites any timeout the caller already set on the command.
        command.CommandTimeout = DatabaseReads.CommandTimeoutSeconds;
        // A command that selects a LONG column must ask for all of it itself; see WholeLongValues.
        if (command is OracleCommand oracleCommand) {
            oracleCommand.InitialLONGFetchSize = WholeLongValues;
        }
        return command;
    }

    /// <summary>
    /// Runs a client-side read and converts Oracle's client-enforced <c>CommandTimeout</c>
    /// into a retryable timeout<br></br>
    /// Oracle reports a client-side timeout as ORA-01013 without going through the
    /// generic managed-timeout conversion, so without this such a read surfaces as a
    /// plain exception and the retry logic gives up at once.
    /// </summary>
    internal static T Read<T>(IDbCommand command,
                              Func<T> read,
                              CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(read);

        try {
            return read();
        } catch (Exception exception) when (TimedOut(exception, command.CommandTimeout, cancellationToken) is { } retryable) {
            throw retryable;
        }
    }

    internal static DatabaseReadTimeoutException? TimedOut(Exception exception,
                                                           int timeoutSeconds,
                                                           CancellationToken cancellationToken) {
        // A zero timeout means none was armed, and a requested cancellation also surfaces as
        // ORA-01013. Neither case is treated as a timeout.
        if (timeoutSeconds <= 0 || cancellationToken.IsCancellationRequested) {
            return null;
        }

        // The first OracleException in the inner chain decides; deeper ones are not examined.
        for (var current = exception; current is not null; current = current.InnerException) {
            if (current is OracleException oracle) {
                return oracle.Number == 1013
                    ? new DatabaseReadTimeoutException(timeoutSeconds, oracle)
                    : null;
            }
        }
        return null;
    }

    // The native error numbers that mean the connection is gone for good rather
    // than the statement failing.
    private static readonly HashSet<int> LostConnectionErrors = [
        3113,  // end-of-file on communication channel
        3114,  // not connected to ORACLE
        3135,  // connection lost contact
        12537, // TNS: connection closed
        12547, // TNS: lost contact
        12570, // TNS: packet reader failure
        12571, // TNS: packet writer failure
    ];

    /// <summary>
    /// Reports whether an Oracle error number means the connection itself is gone.
    /// </summary>
    public static bool IsLostConnection(int errorNumber) => LostConnectionErrors.Contains(errorNumber);

    /// <summary>
    /// Reports whether an exception is an Oracle error of the "connection is gone" kind.
    /// </summary>
    public static bool IsLostConnection(Exception exception) {
        // Checks the top-level number and every entry in Errors, for each OracleException in the
        // inner chain.
        for (var current = exception; current is not null; current = current.InnerException) {
            if (current is OracleException oracle) {
                if (IsLostConnection(oracle.Number)) {
                    return true;
                }
                foreach (OracleError error in oracle.Errors) {
                    if (IsLostConnection(error.Number)) {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Discards the connection pool's stored session for <paramref name="connection"/>
    /// after a lost connection, returning whether it did so. A dropped connection leaves
    /// a pool entry keyed by the unchanged connection string, so every fresh connection
    /// binds that dead session and a retry of the same read fails the same way
    /// regardless of how often it runs.
    /// </summary>
    internal static bool ClearPoolIfLost(Exception exception, OracleConnection connection)
        => ClearPoolIfLost(exception, () => OracleConnection.ClearPool(connection));

    internal static bool ClearPoolIfLost(Exception exception, Action clearPool) {
        if (!IsLostConnection(exception)) {
            return false;
        }
        // A failure to clear the pool is reported as false instead of replacing the original
        // exception.
        try {
            clearPool();
            return true;
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// Connection string with <c>Validate Connection=true</c> appended when absent.
    /// Oracle's equivalent of the SQL Server client's <c>ConnectRetryCount</c>/
    /// <c>ConnectRetryInterval</c>: the pool pings each leased connection before
    /// returning it, so a dead socket is replaced at open time instead of failing the
    /// first statement mid-read. It never overrides an explicit value for the property.
    /// </summary>
    internal static string Validated(string connectionString) {
        OracleConnectionStringBuilder builder;
        bool explicitValidation;
        try {
            builder = new OracleConnectionStringBuilder(connectionString);
            // The generic builder holds only keys written in the text, so ContainsKey shows
            // whether the caller set the property.
            explicitValidation = new System.Data.Common.DbConnectionStringBuilder {
                ConnectionString = connectionString
            }.ContainsKey("Validate Connection");
        } catch (ArgumentException) {
            // Unparseable strings keep their original text and failure mode.
            return connectionString;
        }
        if (explicitValidation) {
            return connectionString;
        }
        // The string is rebuilt from the builder, so its key order and spelling can differ from
        // the input.
        builder.ValidateConnection = true;
        return builder.ConnectionString;
    }
}
