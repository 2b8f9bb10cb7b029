using System;

namespace EldeTia.Git;

/// <summary>
/// Thrown when a Git operation could not acquire its reader/writer lease
/// within <c>GitExecutionOptions.AcquireTimeout</c>. Catch this at the UI
/// layer to show a "repository is busy" message and offer retry.
/// </summary>
/// <remarks>
/// This is distinct from <see cref="OperationCanceledException"/> (which
/// indicates caller cancellation) and from <see cref="EldeTia.Common.CommandFailureException"/>
/// (which indicates the git command itself failed). Holding this exception
/// is normal under contention; it is not a bug.
/// </remarks>
public sealed class GitBusyException : Exception
{
    /// <summary>
    /// Carries only a message; the gate's messages give the timeout and which wait expired.
    /// </summary>
    public GitBusyException(string message) : base(message) { }
}
