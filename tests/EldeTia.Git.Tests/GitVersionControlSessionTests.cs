/*
 * Runs a git-backed version control session end to end against local clones from GitRepos that
 * share one remote, since a push from clone a shows up in clone b. The tests cover commit, push,
 * fetch and pull; branches and the events they raise; stashes; merge conflicts and their
 * resolution; rejected pushes; tags and deployment range queries; pruning; file status; deletions
 * and history. Commit ids returned by GitRepos.CommitFile are kept and matched against what the
 * session reports, and file contents are checked on disk through GitRepos.Read.
 */
using EldeTia.Common;
using EldeTia.Git;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git.Tests;

public class GitVersionControlSessionTests : IDisposable
{
    private readonly GitRepos _repos = new();
    private static readonly CancellationToken None = CancellationToken.None;

    public void Dispose() => _repos.Dispose();

    [Fact]
    public async Task Commit_push_then_pull_into_a_second_clone()
    {
        var a = _repos.Clone("a");
        Assert.True(a.IsValid);
        GitRepos.Write(a, "one.sql", "select 1;");

        // A written but unstaged file is already a pending change, reported as added.
        var pending = await GitRepos.All(a.GetPendingChanges(None));
        Assert.Equal(VersionControlFileStatus.FileAdded, Assert.Single(pending).FileStatus);

        var sha = await GitRepos.CommitFile(a, "one.sql", "select 1;", "first");
        // Before the first push the branch has no upstream and GetCommittedChanges lists the local
        // commit; after the push the branch tracks one and the list is empty, so that list holds
        // only commits not yet on the remote.
        Assert.False(a.IsTrackingBranch);
        Assert.Single(await GitRepos.All(a.GetCommittedChanges(None)), c => c.CommitId == sha && c.ShortMessage == "first");
        await a.Push(None);
        Assert.True(a.IsTrackingBranch);
        Assert.Empty(await GitRepos.All(a.GetCommittedChanges(None)));

        var b = _repos.Clone("b");
        Assert.Equal("select 1;", GitRepos.Read(b, "one.sql"));

        await GitRepos.CommitFile(a, "one.sql", "select 2;", "second");
        await a.Push(None);
        // Fetch alone makes the pushed commit visible as incoming without touching b's files; only
        // Pull changes one.sql.
        await b.Fetch(None);
        Assert.Single(await GitRepos.All(b.GetIncomingEntries(None)), c => c.ShortMessage == "second");

        await b.Pull(None);
        Assert.Equal("select 2;", GitRepos.Read(b, "one.sql"));
        // Both commits touched one.sql, so its history has two entries.
        Assert.Equal(2, (await GitRepos.All(b.GetHistory("one.sql", None))).Count);
    }

    [Fact]
    public async Task Branch_created_merged_and_deleted()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "base.sql", "base", "base");
        var created = 0; var deleted = 0; string? changedTo = null;
        a.BranchCreatedEvent += (_, _) => created++;
        a.BranchDeletedEvent += (_, _) => deleted++;
        a.BranchChangedEvent += (_, e) => changedTo = e.Branch.BranchName;

        // With true as the third argument the new branch becomes current, as the next assertion
        // shows.
        await a.CreateBranch("feature/x", null, true, None);
        Assert.Equal("feature/x", (await a.GetCurrentBranch(None)).BranchName);
        await GitRepos.CommitFile(a, "feature.sql", "f", "feature");

        var main = new VersionControlBranch("main", false);
        await a.ChangeBranch(main, None);
        Assert.Equal("main", changedTo);
        // feature.sql was committed only on feature/x, so switching back to main takes it off
        // disk.
        Assert.False(File.Exists(Path.Combine(a.LocalWorkspacePath, "feature.sql")));

        var result = await a.MergeBranch(new VersionControlBranch("feature/x", false), true, true, None);
        Assert.False(result.HasConflict);
        Assert.True(File.Exists(Path.Combine(a.LocalWorkspacePath, "feature.sql")));

        await a.DeleteBranch(new VersionControlBranch("feature/x", false), None);
        // After the delete only main remains among the branches this call returns.
        Assert.Equal(["main"], (await a.GetBranches(true, false)).Select(b => b.BranchName));
        // One creation and one deletion are counted; the switch and the merge raised neither
        // event.
        Assert.Equal((1, 1), (created, deleted));
    }

    [Fact]
    public async Task Stash_made_and_applied()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "one.sql", "v1", "first");
        GitRepos.Write(a, "one.sql", "v2");

        await a.Stash("work in progress", None);
        // Stashing puts the working file back to its committed text.
        Assert.Equal("v1", GitRepos.Read(a, "one.sql"));
        var stash = Assert.Single(await GitRepos.All(a.ListStashedItems(None)));
        Assert.Equal("work in progress", stash.Name);
        // The stash's RefId is what lists the files it holds.
        Assert.Equal("one.sql", Assert.Single(await GitRepos.All(a.GetEntriesForStash(stash.RefId!, None))).FilePath);

        await a.ApplyStash(stash, None);
        Assert.Equal("v2", GitRepos.Read(a, "one.sql"));
        await a.ClearStash(None);
        Assert.Empty(await GitRepos.All(a.ListStashedItems(None)));
    }

    [Fact]
    public async Task Stash_made_without_a_message_lists_its_branch()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "one.sql", "v1", "first");
        GitRepos.Write(a, "one.sql", "v2");

        await a.Stash("", None);
        // With an empty message the listed stash still names the branch it was made on.
        Assert.Equal("main", Assert.Single(await GitRepos.All(a.ListStashedItems(None))).Branch);
    }

    [Fact]
    public async Task Merge_conflict_is_reported_and_can_be_resolved()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "one.sql", "base", "base");
        await a.CreateBranch("other", null, true, None);
        await GitRepos.CommitFile(a, "one.sql", "theirs", "theirs");
        await a.ChangeBranch(new VersionControlBranch("main", false), None);
        // Both branches changed one.sql from the same base, so merging other into main conflicts
        // on it.
        await GitRepos.CommitFile(a, "one.sql", "ours", "ours");

        var result = await a.MergeBranch(new VersionControlBranch("other", false), true, false, None);
        Assert.True(result.HasConflict);
        Assert.True(await a.HasMergePending());
        var conflict = Assert.Single(await a.GetConflicts());
        Assert.Equal("one.sql", conflict.FilePath);
        // The shared base commit gives the conflict an ancestor entry beside the two sides.
        Assert.NotNull(conflict.AncestorIndexEntry);

        await a.WriteVersionControlConflictFiles(conflict);
        // The other branch's text is written next to the file, with .theirs placed before the
        // extension.
        Assert.Equal("theirs", File.ReadAllText(Path.Combine(a.LocalWorkspacePath, "one.theirs.sql")));
        // Theirs is applied to the work tree and the conflict marked resolved; a commit then ends
        // the merge and clears the pending state.
        await a.ApplyVersionControlIndexEntry(conflict.TheirsIndexEntry, None);
        await a.ResolveConflict(conflict, None);
        Assert.Empty(await a.GetConflicts());
        await a.Commit("Merge completed", None);
        Assert.False(await a.HasMergePending());
        Assert.Equal("theirs", GitRepos.Read(a, "one.sql"));
    }

    [Fact]
    public async Task Pull_into_conflicting_local_commit_throws_merge_conflict()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "one.sql", "base", "base");
        await a.Push(None);
        var b = _repos.Clone("b");
        await GitRepos.CommitFile(a, "one.sql", "from a", "a");
        await a.Push(None);
        await GitRepos.CommitFile(b, "one.sql", "from b", "b");

        // b's push is refused because the remote already holds a's later commit, and the exception
        // reports that the remote is ahead.
        var rejected = await Assert.ThrowsAsync<GitPushRejectedException>(() => b.Push(None));
        Assert.True(rejected.IsRemoteAhead);

        // Pull then merges the two edits of one.sql and throws on the conflict, leaving the merge
        // pending; aborting it brings back b's own text.
        await Assert.ThrowsAsync<GitMergeConflictException>(() => b.Pull(None));
        Assert.True(await b.HasMergePending());
        await b.AbortMerge(None);
        Assert.Equal("from b", GitRepos.Read(b, "one.sql"));
    }

    [Fact]
    public async Task Switching_branch_over_local_changes_throws_uncommitted_changes()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "one.sql", "base", "base");
        await a.CreateBranch("other", null, true, None);
        await GitRepos.CommitFile(a, "one.sql", "other", "other");
        await a.ChangeBranch(new VersionControlBranch("main", false), None);
        GitRepos.Write(a, "one.sql", "local edit");

        var ex = await Assert.ThrowsAsync<GitUncommittedChangesException>(() => a.ChangeBranch(new VersionControlBranch("other", false), None));
        // The exception lists the changed files that stand in the way of the switch.
        Assert.Equal(["one.sql"], ex.Files);
        // GetAwaiter().GetResult() rethrows the exception itself rather than an
        // AggregateException, so the synchronous assertion sees the ArgumentException for a name
        // beginning with a dash.
        Assert.Throws<ArgumentException>(() => { a.CreateBranch("-bad", null, false, None).GetAwaiter().GetResult(); });
    }

    [Fact]
    public async Task Tags_versions_and_deployment_queries()
    {
        var a = _repos.Clone("a");
        // The TASK-7 in this message is what the TASKID query below finds.
        var first = await GitRepos.CommitFile(a, "c/one.sql", "v1", "first TASK-7");
        await GitRepos.CommitFile(a, "c/two.sql", "v1", "second");

        await a.CreateTag("release-1", null, None);
        Assert.True(await a.TagExists("release-1", None));
        Assert.False(await a.TagExists("release-2", None));

        var from = new VersionSpec { Option = VersionOption.COMMIT, Commit = first };
        // A COMMIT spec with no end lists changes after that commit, so only the second commit's
        // file appears.
        Assert.Equal(["c/two.sql"], (await GitRepos.All(a.GetVersionedItems(from, null, [], None))).Select(i => i.Path));
        var task = new VersionSpec { Option = VersionOption.TASKID, TaskId = "TASK-7" };
        Assert.Equal(["c/one.sql"], (await GitRepos.All(a.GetVersionedItems(task, null, [], None))).Select(i => i.Path));

        // Files under c come back in path order with a commit id each; one.sql's is the commit
        // that added it.
        var files = await GitRepos.All(a.GetVcsItems(["c"], None));
        Assert.Equal(["c/one.sql", "c/two.sql"], files.Select(f => f.Path));
        Assert.Equal(first, files[0].CommitId);

        var target = Path.Combine(_repos.Root, "old.sql");
        GitRepos.Write(a, "c/one.sql", "v2");
        // The file as it stood at the first commit is written outside the work tree, unaffected by
        // the local edit v2.
        await a.WriteVersionControlEntry(first, "c/one.sql", target, None);
        Assert.Equal("v1", File.ReadAllText(target));
        Assert.Contains("+v2", await a.Diff("c/one.sql", true, None));
        // two.sql did not exist at the first commit, so writing it from there throws.
        await Assert.ThrowsAsync<FileNotFoundException>(() => a.WriteVersionControlEntry(first, "c/two.sql", target, None));
    }
    [Fact]
    public async Task Remote_branch_deleted_elsewhere_is_pruned()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "one.sql", "base", "base");
        await a.CreateBranch("gone", null, true, None);
        await a.Push(None);
        var b = _repos.Clone("b");
        Assert.Contains(await b.GetBranches(false, true), r => r.BranchName == "origin/gone");

        await a.DeleteRemoteBranch("origin", "gone", None);
        // The deletion came from a, so b still holds origin/gone until it prunes, and
        // GetBranchesToPrune names it first.
        Assert.Equal(["origin/gone"], await b.GetBranchesToPrune(None));
        await b.PruneBranches(None);
        Assert.DoesNotContain(await b.GetBranches(false, true), r => r.BranchName == "origin/gone");
    }
    [Fact]
    public async Task Line_end_only_changes_are_not_meaningful_paths()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "eol.sql", "select 1;\n", "first");
        // eol.sql differs from its committed text only in line endings, so the commit lists both
        // files but only real.sql counts as a meaningful change.
        GitRepos.Write(a, "eol.sql", "select 1;\r\n");
        GitRepos.Write(a, "real.sql", "select 2;");
        await a.Stage(None);
        var sha = await a.Commit("second", None);

        Assert.Equal(["real.sql"], await a.GetMeaningfulChangedPathsForCommitAsync(sha, None));
        Assert.Equal(2, (await GitRepos.All(a.GetEntriesForCommit(sha, None))).Count);
    }

    [Fact]
    public async Task File_status_is_limited_to_the_paths_asked_for()
    {
        var a = _repos.Clone("a");
        GitRepos.Write(a, "one.sql", "1");
        GitRepos.Write(a, "two.sql", "2");

        Assert.Equal(2, (await GitRepos.All(a.GetFileStatus([], None))).Count);
        // An empty list means all paths; a full path narrows the result to that file, reported
        // relative to the work tree.
        Assert.Equal([("two.sql", VersionControlFileStatus.FileAdded)], await GitRepos.All(a.GetFileStatus([Path.Combine(a.LocalWorkspacePath, "two.sql")], None)));
    }

    [Fact]
    public async Task Latest_non_deleted_version_names_a_later_deletion()
    {
        var a = _repos.Clone("a");
        var kept = await GitRepos.CommitFile(a, "kept.sql", "1", "kept");
        var gone = await GitRepos.CommitFile(a, "gone.sql", "1", "gone");
        File.Delete(Path.Combine(a.LocalWorkspacePath, "gone.sql"));
        // Staging the deleted path records its removal for the next commit.
        await a.Stage(["gone.sql"], None);
        var deletion = await a.Commit("delete", None);

        var info = await a.ResolveLatestNonDeletedForPathsAsync(["kept.sql", "gone.sql"], None);
        // kept.sql was never deleted, so it has no deletion version; gone.sql's latest live
        // version is the commit that added it, and the delete commit is its deletion.
        Assert.Equal((kept, null), (info["kept.sql"].LatestNonDeletedVersion, info["kept.sql"].DeletedAtVersion));
        Assert.Equal((gone, deletion), (info["gone.sql"].LatestNonDeletedVersion, info["gone.sql"].DeletedAtVersion));
    }

    [Fact]
    public async Task History_items_carry_each_commit_with_its_author_date_and_message()
    {
        var a = _repos.Clone("a");
        var first = await GitRepos.CommitFile(a, "one.sql", "select 1;", "first");
        var second = await GitRepos.CommitFile(a, "one.sql", "select 2;", "second");

        var history = await GitRepos.All(a.GetHistory("one.sql", None));

        // History comes newest first.
        Assert.Equal([(second, "second"), (first, "first")], history.Select(i => (i.CommitId, i.Message)));
        Assert.All(history, i => Assert.Equal("a@example.test", i.Author));
        // The short id is a prefix of the full commit id.
        Assert.StartsWith(history[0].CommitShortId, second);
        Assert.True(history[0].CheckinDateTime > DateTime.Now.AddMinutes(-5));
        Assert.Equal("one.sql", Assert.Single(await GitRepos.All(a.GetEntriesForCommit(history[0].CommitId, None))).FilePath);
    }
}
