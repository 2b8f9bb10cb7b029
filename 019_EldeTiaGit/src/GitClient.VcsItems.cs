using System.Runtime.CompilerServices;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git;

public partial class GitClient
{
   /// <summary>
   /// Runs `git log` from HEAD with per-commit stat and name-status output, optionally
   /// restricted to a path, and yields one VcsItem per changed path of every commit.
   /// Commits that carry no paths are skipped.
   /// </summary>
   /// <param name="filterPath">Optional path filter to limit the log to a specific directory.</param>
   /// <param name="cancellationToken">Cancels the git invocation and the enumeration.</param>
   private async IAsyncEnumerable<VcsItem> GetVcsItemsAsync(string? filterPath,
      [EnumeratorCancellation] CancellationToken cancellationToken = default)
   {
      // -z NUL-terminates path names, so names containing spaces or newlines reach the parser
      // intact; the format's %x1e and %x1f bytes mark where each commit record and field begins
      // and ends.
      var arguments = new List<string>
      {
         "log",
         "--pretty=format:%x1e%H%x1f%ct%x1f%cE%x1f%h%x1f%s%x1f",
         "--stat",
         "--name-status",
         "--abbrev-commit",
         "--show-pulls",
         "-z",
         "HEAD"
      };
      // "--" makes git treat the filter strictly as a path, even if it matches a branch or
      // revision name.
      if (!string.IsNullOrEmpty(filterPath))
         arguments.AddRange(["--", filterPath]);

      var streamCommand = BuildStreamCommand();

      var result = await RunReadAsync(
         streamCommand.Item1.WithArguments(arguments),
         GitOperationCategory.StandardRead,
         cancellationToken).ConfigureAwait(false);

      await ValidateResult(result, streamCommand).ConfigureAwait(false);
      // The command left the stream positioned at its end; rewind so parsing starts from the first
      // byte of output.
      streamCommand.Item2.Position = 0;

      await foreach (var versionRecord in GetVersionRecord(streamCommand.Item2, cancellationToken).ConfigureAwait(false))
      {
         if (versionRecord.PathDictionary.Count == 0)
            continue;

         foreach (var vcsItem in versionRecord.PathDictionary.Select(path => new VcsItem(path.Key, path.Value)
         {
            SourceCommit = versionRecord.Hash,
            CommitId = versionRecord.CommitId,
            Id = versionRecord.Id,
            CommitShortId = versionRecord.CommitShortId ?? string.Empty,
            UserName = versionRecord.Committer,
            Author = versionRecord.Committer,
            CheckinDateTime = versionRecord.CheckinDateTime,
            Comments = versionRecord.Comments,
            Message = versionRecord.Comments
         }))
         {
            yield return vcsItem;
         }
      }
   }
}
