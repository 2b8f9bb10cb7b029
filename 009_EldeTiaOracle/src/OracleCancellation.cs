using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Oracle;

/// <summary>
/// Tells a cancelled statement from a failed one: a command cancelled through OracleCommand.Cancel
/// fails with ORA-01013 (user requested cancel of current operation).
/// </summary>
internal static class OracleCancellation
{
    internal static bool IsCancellation(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is OperationCanceledException || current is OracleException { Number: 1013 })
            {
                return true;
            }
        }
        return false;
    }
}
