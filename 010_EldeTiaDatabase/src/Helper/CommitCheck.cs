using EldeTia.Common.Workspace;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Helper
{
    /// <summary>
    /// Checks a commit's own paths against each other: definitions the commit depends on, and
    /// changesets and the documents committing with them.
    /// </summary>
    public static class CommitCheck
    {
        /// <summary>
        /// Checks what the commit would record against the constraints between the files it would
        /// record. <paramref name="committing"/> is the paths the commit records, and
        /// <paramref name="unstaged"/> the paths the request left out.
        /// </summary>
        public static CommitCheckResult Check(
            IReadOnlyCollection<string> committing,
            IEnumerable<string> unstaged,
            string root,
            WorkspaceConfiguration? config,
            string? workItem,
            Func<string, DataTemplate?> template)
        {
            ArgumentNullException.ThrowIfNull(committing);
            ArgumentNullException.ThrowIfNull(unstaged);
            ArgumentException.ThrowIfNullOrWhiteSpace(root);
            ArgumentNullException.ThrowIfNull(template);

            // Every set and distinct step uses DefinitionCommitCheck's comparer, so paths match
            // the way that check matches them.
            var comparer = DefinitionCommitCheck.PathComparer;

            // What the commit records, and what the request leaves out
            var inCommit = new HashSet<string>(
                committing.Select(p => DefinitionCommitCheck.FullPath(p, root)),
                comparer);

            var leftOut = new HashSet<string>(
                unstaged.Select(p => DefinitionCommitCheck.FullPath(p, root)),
                comparer);

            // A definition counts as left out only when its file is unstaged and not committed. A
            // file absent from both sets is not reported. Each definition file is reported once.
            IReadOnlyList<CommittedDefinition> definitions = DefinitionCommitCheck.DefinitionsOf(committing, root);

            // A definition this commit depends on whose file the request left out
            List<CommittedDefinition> definitionsLeftOut = [.. definitions
                .Where(d => d.DefinitionPath is string path
                    && !inCommit.Contains(path) && leftOut.Contains(path))
                .DistinctBy(d => d.DefinitionPath ?? string.Empty, comparer)];

            // Changesets and the documents committing with them
            IReadOnlyList<ChangesetCommitCheck.Paired> changesets = config is not null
                ? ChangesetCommitCheck.PairsOf(
                    [.. committing.Concat(ChangesetCommitCheck.ChangesetsClaiming(committing, root, config, workItem ?? string.Empty)).Distinct(comparer)],
                    root,
                    config,
                    template)
                : [];

            // Without a workspace configuration there are no pairs. Pairs also come from
            // changesets claiming a committed path, so a left-out file on either side of a pair is
            // reported. A side with no path adds nothing.
            var partnersLeftOut = changesets
                .SelectMany(p => new[] { p.DocumentPath, p.ChangesetPath })
                .OfType<string>()
                .Where(leftOut.Contains)
                .Distinct(comparer)
                .ToList();

            // A definition with no path at all
            List<CommittedDefinition> missingDefinitions = [];

            // A definition with no path can never count as left out, so it is reported only here.
            missingDefinitions.AddRange(
                definitions.Where(d => d.DefinitionPath is null));

            return new CommitCheckResult(
                [.. missingDefinitions],
                definitionsLeftOut,
                ChangesetCommitCheck.Disagreeing(changesets),
                partnersLeftOut);
        }

        /// <summary>
        /// The path as Git names a file — relative to the repository root, forward-slashed.
        /// </summary>
        public static string GitPath(string fullPath, string root) =>
            Path.GetRelativePath(root, fullPath).Replace('\\', '/');
    }

    /// <summary>
    /// The consistency findings over a commit's own paths — each empty when the commit is whole.
    /// </summary>
    public sealed record CommitCheckResult(
        IReadOnlyList<CommittedDefinition> MissingDefinitions,
        IReadOnlyList<CommittedDefinition> DefinitionsLeftOut,
        IReadOnlyList<ChangesetCommitCheck.Paired> DisagreeingChangesets,
        IReadOnlyList<string> PartnersLeftOut);
}
