/*
 * Runs read-only git commands into a captured stream and lazily yields parsed entries. Each method
 * builds the stream command, runs it, validates the result and only then parses the stream, and
 * nothing runs until enumeration begins.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using Microsoft.Extensions.Logging;
using CliWrap;
using EldeTia.Common;
using EldeTia.VersionControl;

namespace EldeTia.Git;

public partial class GitClient
{
	public virtual async IAsyncEnumerable<VersionControl.VersionControl.VersionControlCommitEntry> GetUnpushedCommitsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
	{
		(Command command, Stream stream, StringBuilder stdErrAccumulator) = BuildStreamCommand();
		// Selects commits reachable from HEAD but from no remote ref; each record starts with 0x1E
		// and separates hash, committer timestamp, committer email, subject and body with 0x1F.
		var gitCommand = "log HEAD --not --remotes --shortstat --pretty=\"format:%x1e%H%x1f%ct%x1f%cE%x1f%s%x1f%b\" -z";
		CliWrap.CommandResult commandResult = await RunReadAsync(command.WithArguments(gitCommand), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);
		await ValidateResult(commandResult, (command, stream, stdErrAccumulator)).ConfigureAwait(false);
		await foreach (var commit in GetVersionControlCommitEntries(stream, cancellationToken).ConfigureAwait(false))
		{
			yield return commit;
		}
	}

	public virtual async IAsyncEnumerable<VersionControl.VersionControl.VersionControlStatusEntry> GetFilesFromStashAsync(string stashId, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		// Checked before git starts, so a rejected name runs no command.
		GitArgumentGuard.RejectUnsafeName(stashId, nameof(stashId));
		(Command command, Stream stream, StringBuilder stdErrAccumulator) = BuildStreamCommand();
		// Arguments go as an array, so stashId needs no quoting; -u adds untracked files and -z
		// separates paths with NUL.
		CliWrap.CommandResult commandResult = await RunReadAsync(command.WithArguments(new[] { "stash", "show", "-u", "--name-status", "-r", "-m", "-z", stashId }), GitOperationCategory.StandardRead, cancellationToken).ConfigureAwait(false);
		await ValidateResult(commandResult, (command, stream, stdErrAccumulator)).ConfigureAwait(false);
		await foreach (var status in ConvertStreamToStatusEntry(stream, cancellationToken).ConfigureAwait(false))
		{
			yield return status;
		}
	}
}
