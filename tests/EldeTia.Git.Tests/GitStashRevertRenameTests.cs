/*
 * Drives cloned repositories from GitRepos through stash, revert and rename scenarios, checking
 * results on disk and through the session's own listings. Each test class instance owns one
 * GitRepos and disposes it, and xUnit makes a fresh instance for each test, so no test sees
 * another's clones.
 */
using EldeTia.Common;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Git.Tests;

// Applying a stash drops it, Revert Changes takes component paths, and commit lists show renames.
public class GitStashRevertRenameTests : IDisposable
{
    private readonly GitRepos _repos = new();
    private static readonly CancellationToken None = CancellationToken.None;

    public void Dispose() => _repos.Dispose();

    [Fact]
    public async Task Applying_one_of_two_stashes_restores_it_and_leaves_the_other_listed()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "one.sql", "v1", "first");
        // Two stashes are made in turn, so "older" lies beneath "newer"; the test then applies the
        // lower one rather than the top.
        GitRepos.Write(a, "one.sql", "older");
        await a.Stash("older", None);
        GitRepos.Write(a, "one.sql", "newer");
        await a.Stash("newer", None);

        var stashes = await GitRepos.All(a.ListStashedItems(None));
        // Names are trimmed before matching, so the lookup does not depend on whitespace around
        // the listed name.
        await a.ApplyStash(stashes.Single(s => s.Name!.Trim() == "older"), None);

        Assert.Equal("older", GitRepos.Read(a, "one.sql"));
        Assert.Equal("newer", Assert.Single(await GitRepos.All(a.ListStashedItems(None))).Name!.Trim());
    }

    [Fact]
    public async Task Revert_changes_takes_paths_relative_to_the_components_folder()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "components/Reference/DE.sql", "committed", "first");
        GitRepos.Write(a, "components/Reference/DE.sql", "edited");

        // The path leaves out the leading components folder, and Path.Combine gives it the
        // platform's separator.
        await a.RevertFileChanges([Path.Combine("Reference", "DE.sql")], None);

        Assert.Equal("committed", GitRepos.Read(a, "components/Reference/DE.sql"));
    }

    [Fact]
    public async Task A_commit_renaming_two_files_lists_them_as_renamed()
    {
        var a = _repos.Clone("a");
        await GitRepos.CommitFile(a, "components/Ref/A.sql", "create table a (x int);", "a");
        await GitRepos.CommitFile(a, "components/Ref/B.sql", "create table b (y int, z int);", "b");
        // The files are moved on disk without git, and staging the components folder then records
        // each old path's removal and new path's addition in one commit.
        File.Move(Path.Combine(a.LocalWorkspacePath, "components/Ref/A.sql"), Path.Combine(a.LocalWorkspacePath, "components/Ref/A2.sql"));
        File.Move(Path.Combine(a.LocalWorkspacePath, "components/Ref/B.sql"), Path.Combine(a.LocalWorkspacePath, "components/Ref/B2.sql"));
        await a.Stage(["components"], None);
        await a.Commit("renamed", None);

        // The range Deployment > Generate from Branch asks for.
        var from = new VersionSpec { Option = VersionOption.DATE, DateTime = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc), IsEnabled = true };
        // The end lies a minute past now, so the commit just made falls inside the range.
        var to = new VersionSpec { Option = VersionOption.DATE, DateTime = DateTime.UtcNow.AddMinutes(1), IsEnabled = true };
        var items = await GitRepos.All(a.GetVersionedItems(from, to, [], None));

        Assert.Equal(VersionControlChangeKind.Renamed, items.Single(i => i.Comments == "renamed" && i.Path == "components/Ref/A.sql").ChangeType);
        Assert.Equal(VersionControlChangeKind.Renamed, items.Single(i => i.Comments == "renamed" && i.Path == "components/Ref/B.sql").ChangeType);
        Assert.Contains(items, i => i.Path == "components/Ref/B2.sql");
        // No path may begin with 'R', the letter git puts before a rename in its status output, so
        // a marker left on a path would fail here.
        Assert.DoesNotContain(items, i => i.Path.StartsWith('R'));
    }
}
