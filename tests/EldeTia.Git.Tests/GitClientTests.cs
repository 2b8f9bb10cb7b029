/*
 * Runs GitClient and GitForWindows against a bare remote and clones built by GitRepos. The first
 * test commits one file twice, then checks revision resolution, the remote URL, and batch blob
 * reads in which each request gets its own result in order. The second clones a pushed branch into
 * a new folder and checks that cloning a missing branch throws and reports the branch name through
 * the error callback.
 */
using System.Text;
using EldeTia.Git;

namespace EldeTia.Git.Tests;

public class GitClientTests : IDisposable
{
    private readonly GitRepos _repos = new();

    private static readonly CancellationToken None = CancellationToken.None;

    public void Dispose() => _repos.Dispose();

    [Fact]
    public async Task Build_reads_blobs_at_a_resolved_revision_and_the_remote_url()
    {
        var session = _repos.Clone("a");
        var first = await GitRepos.CommitFile(session, "data/one.json", "{\"a\":1}", "first");
        await GitRepos.CommitFile(session, "data/one.json", "{\"a\":2}", "second");
        var git = new GitClient(session.LocalWorkspacePath);

        Assert.Equal(first, await git.ResolveRevision("HEAD~1"));
        // An unknown revision resolves to null rather than throwing.
        Assert.Null(await git.ResolveRevision("no-such-branch"));
        Assert.Equal(_repos.Remote, await git.GetRemoteUrl());

        // Four requests: the first commit's file, a missing path, a directory, and the file at
        // HEAD. The missing path is reported as not found, and the directory reports a problem
        // that mentions tree.
        var blobs = await git.ReadBlobs([new GitBlobRequest(first, "data/one.json"), new GitBlobRequest("HEAD", "data/missing.json"),
            new GitBlobRequest("HEAD", "data"), new GitBlobRequest("HEAD", "data/one.json")]);
        Assert.Equal("{\"a\":1}", Encoding.UTF8.GetString(blobs[0].Content!));
        Assert.False(blobs[1].Found);
        Assert.Contains("tree", blobs[2].Problem);
        Assert.Equal("{\"a\":2}", Encoding.UTF8.GetString(blobs[3].Content!));
    }
    [Fact]
    public async Task Clone_a_branch_of_a_remote_into_a_new_workspace()
    {
        var session = _repos.Clone("a");
        await GitRepos.CommitFile(session, "one.sql", "v1", "first");
        await session.Push(None);
        var git = new GitForWindows(_repos.Root);
        var progress = new List<string>();

        Assert.Equal(["main"], await git.GetRemoteBranches(_repos.Remote));
        await git.Clone(_repos.Remote, Path.Combine(_repos.Root, "cloned"), "main", None, progress.Add);
        Assert.Equal("v1", File.ReadAllText(Path.Combine(_repos.Root, "cloned", "one.sql")));
        Assert.Equal("main", await new GitForWindows(Path.Combine(_repos.Root, "cloned")).GetCurrentBranch());

        string? error = null;
        await Assert.ThrowsAsync<EldeTia.Common.CommandFailureException>(() =>
            git.Clone(_repos.Remote, Path.Combine(_repos.Root, "bad"), "no-such-branch", None, null, e => error = e));
        Assert.Contains("no-such-branch", error);
    }
}
