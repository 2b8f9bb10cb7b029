/*
 * Runs TfsVersionControlSession end to end with a plain folder given as ServerUrl and no web app:
 * workspaces are created and checked, changes are pended and checked in, pulled into a second
 * workspace, conflicted and resolved, reverted, and helper failures surface as exceptions. The
 * Workspace helper both creates the workspace and initialises the session, asserting IsValid, so
 * every test starts from a connected session. Changeset numbers count up from 1 in check-in order,
 * which several assertions rely on. Dispose removes the temp root holding the server folder and
 * all workspaces.
 */
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Azure.Tests.VersionControl;

// Drives TfsVersionControlSession, which runs the EldeTia.TfvcHelper program, against a collection folder playing the TFS server.
public sealed class TfsVersionControlSessionTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("tfs-session-").FullName;
    /// <summary>
    /// The server folder inside the per-test root; its path is the ServerUrl the sessions use.
    /// </summary>
    private readonly string server;

    public TfsVersionControlSessionTests() => server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;

    public void Dispose() => Directory.Delete(root, true);

    private async Task<TfsVersionControlSession> Workspace(string name)
    {
        var local = Path.Combine(root, name);
        // Here ServerUrl is a file-system path with the collection named separately, not a URL
        // with the collection appended.
        var settings = new AzureActivityConnectionSettings { ServerUrl = server, CollectionName = "DefaultCollection" };
        var session = new TfsVersionControlSession(settings, local);
        var created = await session.CreateWorkspaceAsync(server, "$/Proj", local, null, CancellationToken.None);
        // Zero failures means the mapping was created without errors.
        Assert.Equal(0, created.NumFailures);
        // InitializeConnection is what sets IsValid; a folder without a workspace leaves it false,
        // as HelperErrorExitIsReported shows.
        await session.InitializeConnection(CancellationToken.None);
        Assert.True(session.IsValid);
        return session;
    }

    /// <summary>
    /// Returns the full path so it can go straight into PendChanges.
    /// </summary>
    private static string Write(TfsVersionControlSession session, string file, string text)
    {
        var path = Path.Combine(session.LocalWorkspacePath, file);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Drains the async status stream for an empty path list, which reports the whole workspace in
    /// these tests.
    /// </summary>
    private static async Task<List<(string, VersionControlFileStatus)>> Status(TfsVersionControlSession session)
    {
        var list = new List<(string, VersionControlFileStatus)>();
        await foreach (var entry in session.GetFileStatus([], CancellationToken.None)) list.Add(entry);
        return list;
    }

    [Fact]
    public async Task CheckedInChangesArriveInAnotherWorkspace()
    {
        var ws1 = await Workspace("ws1");
        // An explicit add request; the status then shows the file staged as an add.
        await ws1.PendChanges([new TfsVersionControlSession.PendChangeRequest(Write(ws1, "a.txt", "one"), "add")], CancellationToken.None);
        Assert.Equal([("a.txt", VersionControlFileStatus.StagedAdd)], await Status(ws1));
        // The first check-in on the empty server is changeset 1.
        Assert.Equal(1, await ws1.CheckIn("first", [], [], CancellationToken.None));
        // ws2 is created after changeset 1, so only later changesets count as incoming for it.
        var ws2 = await Workspace("ws2");

        Write(ws1, "a.txt", "two");
        // Editing a checked-in file shows as Edit even before it is pended.
        Assert.Equal([("a.txt", VersionControlFileStatus.Edit)], await Status(ws1));
        await ws1.PendChanges([new TfsVersionControlSession.PendChangeRequest(Path.Combine(ws1.LocalWorkspacePath, "a.txt"), "edit")], CancellationToken.None);
        // Here the third argument names the file to check in; the result is changeset 2.
        Assert.Equal(2, await ws1.CheckIn("second", [], ["a.txt"], CancellationToken.None));
        Assert.Equal("$/Proj/a.txt", ws1.GetRemoteItemForLocalItem(Path.Combine(ws1.LocalWorkspacePath, "a.txt")));

        // ws2 already holds changeset 1, so only changeset 2 is incoming.
        var incoming = Assert.Single(await ws2.GetIncomingChangesetsAsync(CancellationToken.None));
        Assert.Equal(("2", "second"), (incoming.CommitId, incoming.Comments));
        await ws2.Pull(CancellationToken.None);
        Assert.Equal("two", File.ReadAllText(Path.Combine(ws2.LocalWorkspacePath, "a.txt")));
        // After the pull nothing is incoming.
        Assert.Empty(await ws2.GetIncomingChangesetsAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ConflictOnGetLatestIsResolvedKeepingOurs()
    {
        var ws1 = await Workspace("ws1");
        // Changeset 1 sets base, ws2 starts at 1, changeset 2 sets theirs, and ws2 pends its own
        // edit, so the pull must conflict.
        await ws1.PendChanges([Write(ws1, "a.txt", "base")], CancellationToken.None);
        await ws1.CheckIn("base", [], [], CancellationToken.None);
        var ws2 = await Workspace("ws2");
        await ws1.PendChanges([Write(ws1, "a.txt", "theirs")], CancellationToken.None);
        await ws1.CheckIn("theirs", [], [], CancellationToken.None);
        await ws2.PendChanges([Write(ws2, "a.txt", "mine")], CancellationToken.None);

        await ws2.Pull(CancellationToken.None);
        var conflict = Assert.Single(await ws2.GetConflicts());
        // TheirsIndexEntry names the incoming changeset, 2.
        Assert.Equal(("a.txt", "2"), (conflict.FilePath, conflict.TheirsIndexEntry!.Id));
        // AcceptYours keeps the local text pending, so it checks in as changeset 3.
        await ws2.ResolveConflict(conflict, ConflictResolution.AcceptYours, CancellationToken.None);

        Assert.Empty(await ws2.GetConflicts());
        Assert.Equal(3, await ws2.CheckIn("resolved", [], [], CancellationToken.None));
        // ws1 pulls changeset 3 and receives the kept local version.
        await ws1.Pull(CancellationToken.None);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(ws1.LocalWorkspacePath, "a.txt")));
    }

    [Fact]
    public async Task RevertBringsBackEditedAndDeletedFiles()
    {
        var ws = await Workspace("ws1");
        await ws.PendChanges([Write(ws, "a.txt", "one"), Write(ws, "b.txt", "bee")], CancellationToken.None);
        await ws.CheckIn("first", [], [], CancellationToken.None);
        // One edit and one delete, neither pended.
        Write(ws, "a.txt", "changed");
        File.Delete(Path.Combine(ws.LocalWorkspacePath, "b.txt"));

        // Revert takes workspace-relative names and restores both files, leaving nothing in the
        // status.
        await ws.RevertFileChanges(["a.txt", "b.txt"], CancellationToken.None);
        Assert.Equal("one", File.ReadAllText(Path.Combine(ws.LocalWorkspacePath, "a.txt")));
        Assert.Equal("bee", File.ReadAllText(Path.Combine(ws.LocalWorkspacePath, "b.txt")));
        Assert.Empty(await Status(ws));
    }

    [Fact]
    public async Task HelperErrorExitIsReported()
    {
        // A session on a folder without a workspace initialises without throwing but reports
        // IsValid false.
        var none = new TfsVersionControlSession(new AzureActivityConnectionSettings { ServerUrl = server }, Directory.CreateDirectory(Path.Combine(root, "plain")).FullName);
        await none.InitializeConnection(CancellationToken.None);
        Assert.False(none.IsValid);

        var ws = await Workspace("ws1");
        // Pending a file that does not exist makes the helper exit with code 1, and the exception
        // message ends with its error text.
        var error = await Assert.ThrowsAsync<CommandFailureException>(() => ws.PendChanges(["missing.txt"], CancellationToken.None));
        Assert.Equal(1, error.ExitCode);
        Assert.EndsWith("missing.txt: File does not exist", error.Message);
        // Checking in with nothing pending also fails.
        await Assert.ThrowsAsync<CommandFailureException>(() => ws.CheckIn("nothing", [], [], CancellationToken.None));
    }

    [Fact]
    public async Task HelperRunWaitsForSerializedWork()
    {
        var ws = await Workspace("ws");
        var release = new TaskCompletionSource();
        // Holds the shared serialization until release completes, so the status call below has to
        // wait behind it.
        var held = TfsVersionControlSession.RunSerializedAsync(() => release.Task, CancellationToken.None);
        var status = Status(ws);

        // Three seconds later status is still incomplete, showing it is queued behind the held
        // work.
        Assert.NotSame(status, await Task.WhenAny(status, Task.Delay(3000)));
        // Releasing lets the queued status run; the workspace is empty, so it returns nothing.
        release.SetResult();
        await held;
        Assert.Empty(await status);
    }
}
