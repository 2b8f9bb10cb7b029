using Microsoft.Data.SqlClient;

namespace EldeTia.SqlServer;

/// <summary>
/// Tells a cancelled batch from a failed one: a command cancelled through SqlCommand.Cancel (SMO's
/// ConnectionContext.Cancel) fails with SqlClient's "Operation cancelled by user" error, number 0 at class 11.
/// </summary>
internal static class MicrosoftCancellation
{
	internal static bool IsCancellation(Exception exception)
	{
		for (var current = exception; current is not null; current = current.InnerException)
		{
			if (current is OperationCanceledException
				|| current is SqlException sql && sql.Errors.Cast<SqlError>().Any(e => e.Number == 0 && e.Class == 11))
			{
				return true;
			}
		}
		return false;
	}
}
