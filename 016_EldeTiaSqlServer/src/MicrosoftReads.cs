using System.Data;
using System.Linq;
using EldeTia.Common;
using EldeTia.Common.Exceptions;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;

namespace EldeTia.SqlServer;

/// <remarks>
///		<para>Boundary between cancellation and a read deadline: a deadline surfaces as <see cref="DatabaseReadTimeoutException"/>, while
///		a read whose token was cancelled rethrows its original failure.</para>
///	</remarks>
internal static class MicrosoftReads
{
	/// <devdoc>
	///		<para>The error number Microsoft.Data.SqlClient reports for a command that ran past its timeout. The message follows the
	///		locale and is not a matching criterion.</para>
	///	</devdoc>
	internal const int TimeoutExpiredNumber = -2;

	/// <devdoc>
	///		<para>The one place the vendor read constructors live: every SqlCommand handed to a reader against Microsoft.Data.SqlClient carries
	///		<see cref="DatabaseReads.CommandTimeoutSeconds"/>.</para>
	///	</devdoc>
	internal static SqlCommand Command(string sql, SqlConnection connection) =>
		new(sql, connection) { CommandTimeout = DatabaseReads.CommandTimeoutSeconds };

	internal static SqlCommand Command(this SqlConnection connection, string sql) => Command(sql, connection);

	/// <devdoc>
	///		<para>For the rare reads with no Command constructor (dynamically typed builders and the like): the same deadline, applied late but
	///		before the first execution.</para>
	///	</devdoc>
	internal static T WithTimeout<T>(T command) where T : IDbCommand
	{
		// This must be set before the first execution; it has no effect on a run already under
		// way.
		command.CommandTimeout = DatabaseReads.CommandTimeoutSeconds;
		return command;
	}

	/// <devdoc>
	///		<para>The SMO scripting path executes on the caller's connection: its deadline is that connection's statement timeout.</para>
	///	</devdoc>
	internal static ServerConnection ScriptingConnection(SqlConnection connection) =>
		new(connection) { StatementTimeout = DatabaseReads.CommandTimeoutSeconds };

	/// <inheritdoc cref="Read{T}(int, Func{T}, CancellationToken)"/>
	internal static T Read<T>(this IDbCommand command, Func<T> read, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(command);
		ArgumentNullException.ThrowIfNull(read);

		// The reported deadline is whatever the command carries now, so Command or WithTimeout
		// must have set it first.
		return Read(command.CommandTimeout, read, cancellationToken);
	}

	/// <devdoc>
	///		<para>The one place a read absorbs a transport timeout. <paramref name="timeoutSeconds"/> is the deadline the read ran under and only
	///		feeds <see cref="DatabaseReadTimeoutException"/>; a non-positive value arms no deadline and never converts anything. A read whose
	///		token was cancelled is NOT converted even when the timeout fired: the original failure is rethrown.</para>
	///	</devdoc>
	internal static T Read<T>(int timeoutSeconds, Func<T> read, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(read);

		// The filter runs before the stack unwinds. When it yields null the original exception
		// keeps propagating unchanged.
		try
		{
			return read();
		}
		catch (Exception exception) when (TimedOut(exception, timeoutSeconds, cancellationToken) is DatabaseReadTimeoutException timeout)
		{
			throw timeout;
		}
	}

	/// <returns>The <see cref="DatabaseReadTimeoutException"/> to surface instead, or <c>null</c> to rethrow the original.</returns>
	internal static DatabaseReadTimeoutException? TimedOut(Exception exception, int timeoutSeconds, CancellationToken cancellationToken)
	{
		// Cancellation wins over the timeout: a token whose connection closed on cancellation also looks like a missing result
		if (timeoutSeconds <= 0 || cancellationToken.IsCancellationRequested)
			return null;

		// The inner-exception chain is walked so that a SqlException wrapped by another layer is
		// still found. The first SqlException decides, and deeper ones are never examined.
		for (Exception? current = exception; current is not null; current = current.InnerException)
		{
			if (current is not SqlException sql)
				continue;

			// Only the error number counts. One timeout error among several other errors is
			// enough.
			if (!IsTimeout(sql.Errors.Cast<SqlError>().Select(e => e.Number)))
				return null;

			return new DatabaseReadTimeoutException(timeoutSeconds, sql);
		}

		return null;
	}

	internal static bool IsTimeout(IEnumerable<int> errorNumbers) => errorNumbers.Contains(TimeoutExpiredNumber);
}
