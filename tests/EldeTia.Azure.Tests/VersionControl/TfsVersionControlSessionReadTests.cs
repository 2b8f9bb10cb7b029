/*
 * Exercises the read queries of TfsVersionControlSession (history, changeset contents and diffs,
 * item versions across edits and deletes, local and incoming diffs, conflict files and the
 * connection check) against a local Azure DevOps Server app over a TFVC folder. Each test first
 * builds history through the CheckIn helper, one changeset per call, so changeset numbers run 1,
 * 2, 3 in call order and the assertions can name them. Sessions are built without an event
 * aggregator. DisposeAsync stops the app before deleting the per-test temp root that holds the
 * server folder and every workspace.
 */
using AzureDevOpsServer;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Exceptions;
using EldeTia.Common.Extensions;
using EldeTia.VersionControl.VersionControl;
using Microsoft.AspNetCore.Builder;

namespace EldeTia.Azure.Tests.VersionControl;

// The server reads of TfsVersionControlSession against the Azure DevOps Server stand-in serving a TFS stand-in collection
// folder; the workspaces are made by the helper program through the same collection URL.
public sealed class TfsVersionControlSessionReadTests : IAsyncLifetime
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// xUnit makes a new instance per test, so no two tests share this root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("tfs-reads-").FullName;
    private WebApplication app = null!;
    private string collection = null!;

    public async Task InitializeAsync()
    {
        var server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
        // The token here is the same string each session sends as its PersonalAccessToken.
        app = AzureDevOpsStandIn.Build(["--port", "0", "--token", "pat", "--user", "alice@example.com=Alice", "--project", "Proj", "--tfvc", server]);
        await app.StartAsync();
        collection = AzureDevOpsStandIn.Url(app) + "/DefaultCollection";
    }

    public async Task DisposeAsync()
    {
        await app.DisposeAsync();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// url lets a test aim a session at a different collection address, as the connection test
    /// does.
    /// </summary>
    private TfsVersionControlSession Session(string name, string? url = null) =>
        new(new AzureActivityConnectionSettings { ServerUrl = url ?? collection, PersonalAccessToken = "pat".ToSecureString() }, Path.Combine(root, name));

    private async Task<TfsVersionControlSession> Workspace(string name)
    {
        var session = Session(name);
        // Maps $/Proj onto the session's folder; the workspace must exist before any pend or
        // check-in.
        await session.CreateWorkspaceAsync(collection, "$/Proj", session.LocalWorkspacePath, null, None);
        return session;
    }

    // Writes the file (deletes it when text is null) and checks the change in.
    private static async Task CheckIn(TfsVersionControlSession session, string file, string? text, string comment)
    {
        var path = Path.Combine(session.LocalWorkspacePath, file);
        // Null text pends a delete by request, since there is no content to write.
        if (text == null)
            await session.PendChanges([new TfsVersionControlSession.PendChangeRequest(path, "delete")], None);
        else
        {
            File.WriteAllText(path, text);
            // This pend passes the full path rather than a workspace-relative name.
            await session.PendChanges([path], None);
        }
        // Empty lists go in the second and third arguments, and the pending change is checked in.
        await session.CheckIn(comment, [], [], None);
    }

    [Fact]
    public async Task History_and_changesets_of_two_workspaces_are_read_from_the_collection()
    {
        // ws2 is created after changeset 1, so changeset 2 is an edit of a.sql rather than a
        // second add, as the ChangeKind assertion below shows.
        await CheckIn(await Workspace("ws1"), "a.sql", "one\n", "first");
        await CheckIn(await Workspace("ws2"), "a.sql", "two\n", "second");
        // A session opened later learns the mapped server folder from the workspace.
        var ws1 = Session("ws1");
        await ws1.InitializeConnection(None);
        // Yields the server path mapped to the workspace folder, used as the root for the history
        // queries.
        var rootPath = ws1.GetRemoteItemForLocalItem(ws1.LocalWorkspacePath);

        // Null date and user filters leave the query open; history comes back newest first,
        // changeset 2 then 1.
        var history = await ws1.GetHistory(rootPath, null, null, null, 0, 200, None).ToListAsync();
        // Both changesets carry Environment.UserName as their author.
        Assert.Equal([("2", "second", Environment.UserName), ("1", "first", Environment.UserName)], history.Select(h => (h.CommitId, h.Comments, h.UserName)));
        // The window of one hour either side of now and the current user keep both changesets; the
        // numeric arguments 1 and 1 then leave only changeset 1, the second entry of the
        // newest-first list.
        Assert.Equal(["1"], await ws1.GetHistory(rootPath, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), Environment.UserName, 1, 1, None).Select(h => h.CommitId).ToListAsync());
        // The per-file overload takes a workspace-relative name and lists a.sql's changes newest
        // first: the edit, then the add.
        Assert.Equal([VersionControlChangeKind.Modified, VersionControlChangeKind.Added], await ws1.GetHistory("a.sql", None).Select(h => h.ChangeKind).ToListAsync());

        // The is-var pattern always matches, so it only binds the single item for the tuple; files
        // come back as server paths with the changeset as revision.
        Assert.Equal(("$/Proj/a.sql", "2"), Assert.Single(await ws1.GetChangesetFilesAsync(2, None)) is var file ? (file.Path, file.Revision) : default);
        // Entries give the workspace-relative path instead of the server path.
        Assert.Equal(("a.sql", VersionControlChangeKind.Modified), Assert.Single(await ws1.GetChangesetEntriesAsync(2, None)) is var entry ? (entry.FilePath, entry.ChangeKind) : default);
        // Diffs changeset 2's a.sql against its earlier content, so the removed line shows as -one
        // and the added as +two.
        var diff = await ws1.DiffChangesetFileAsync("$/Proj/a.sql", 2, None);
        Assert.Contains("-one", diff);
        Assert.Contains("+two", diff);
        // Only the one project the app was started with is listed.
        Assert.Equal(["$/Proj"], await ws1.ListServerProjectsAsync(None));
    }

    [Fact]
    public async Task Item_versions_follow_edits_and_deletes()
    {
        // The four check-ins make changesets 1 (add a), 2 (add b, with the task id in its
        // comment), 3 (edit a) and 4 (delete a), which every version assertion below relies on.
        var ws = await Workspace("ws");
        await CheckIn(ws, "a.sql", "one", "add a");
        await CheckIn(ws, "b.sql", "bee", "add b for T-7");
        await CheckIn(ws, "a.sql", "two", "edit a");
        await CheckIn(ws, "a.sql", null, "delete a");
        var copy = Path.Combine(root, "copy", "a.sql");

        // Writes a.sql as of changeset 3 outside the workspace; the copy folder does not exist
        // beforehand, so the write has to create it.
        await ws.WriteVersionControlEntry("3", "a.sql", copy, None);
        Assert.Equal("two", File.ReadAllText(copy));
        // Overwrites the same copy with b.sql's latest content.
        await ws.WriteLatestVersionControlEntry("b.sql", copy, None);
        Assert.Equal("bee", File.ReadAllText(copy));
        // At changeset 1 only a.sql existed; b.sql arrived in 2.
        Assert.Equal(["a.sql"], await ws.GetPathsExistingAtVersion(["a.sql", "b.sql"], "1", None));
        // a.sql was deleted in 4, so the last version at or before 4 that still had content is 3.
        Assert.Equal("3", await ws.GetLatestNonDeletedVersion("a.sql", "4", None));
        // Each path maps to its last version with content and the changeset that deleted it, null
        // for b.sql, which still exists.
        var latest = await ws.ResolveLatestNonDeletedForPathsAsync(["a.sql", "b.sql"], None);
        Assert.Equal(("3", "4"), (latest["a.sql"].LatestNonDeletedVersion, latest["a.sql"].DeletedAtVersion));
        Assert.Equal(("2", null), (latest["b.sql"].LatestNonDeletedVersion, latest["b.sql"].DeletedAtVersion));
        // Scanning the workspace finds only b.sql, last changed in 2, since a.sql is deleted.
        Assert.Equal([("b.sql", "2")], await ws.GetVcsItems([ws.LocalWorkspacePath], None).Select(i => (i.Path, i.CommitId)).ToListAsync());

        // Starting at changeset 3 with a disabled end spec, the range runs to the latest
        // changeset, so it yields a.sql's edit in 3 and delete in 4.
        var range = ws.GetVersionedItems(new VersionSpec { Option = VersionOption.CHANGESET, ChangesetId = 3 }, new VersionSpec { Option = VersionOption.CHANGESET, IsEnabled = false }, [], None);
        Assert.Equal([("a.sql", VersionControlChangeKind.Modified, "3"), ("a.sql", VersionControlChangeKind.Delete, "4")], await range.Select(i => (i.Path, i.ChangeKind, i.CommitId)).ToListAsync());
        // A task-id spec picks the changeset whose comment names the task, here only changeset 2
        // with b.sql's add.
        var task = ws.GetVersionedItems(new VersionSpec { Option = VersionOption.TASKID, TaskId = "T-7" }, null, [], None);
        Assert.Equal([("b.sql", VersionControlChangeKind.Added)], await task.Select(i => (i.Path, i.ChangeKind)).ToListAsync());
    }

    [Fact]
    public async Task Local_and_incoming_changes_diff_and_a_conflict_writes_its_versions()
    {
        // Changeset 1 is base, ws2 is created at 1, changeset 2 brings theirs, and ws2 then edits
        // its copy to mine.
        var ws1 = await Workspace("ws1");
        await CheckIn(ws1, "a.sql", "base\n", "base");
        var ws2 = await Workspace("ws2");
        await CheckIn(ws1, "a.sql", "theirs\n", "theirs");
        File.WriteAllText(Path.Combine(ws2.LocalWorkspacePath, "a.sql"), "mine\n");

        // A workspace-relative name diffs the local file, so the local edit shows as added.
        Assert.Contains("+mine", await ws2.Diff("a.sql", true, None));
        // Lists the changes of changeset 2 under the mapped server folder, which ws2 has not
        // pulled.
        var incoming = await ws2.GetRevisionDetails([ws2.GetRemoteItemForLocalItem(ws2.LocalWorkspacePath)], new VersionSpec { Option = VersionOption.CHANGESET, ChangesetId = 2 }, None).ToListAsync();
        var path = Assert.Single(incoming).Path;
        Assert.Equal("$/Proj/a.sql", path);
        // A server path diffs the incoming change, base to theirs, instead of the local file.
        var diff = await ws2.Diff(path, true, None);
        Assert.Contains("-base", diff);
        Assert.Contains("+theirs", diff);

        // Pending the local edit before the pull turns the incoming change into a conflict instead
        // of overwriting the file.
        await ws2.PendChanges([Path.Combine(ws2.LocalWorkspacePath, "a.sql")], None);
        await ws2.Pull(None);
        await ws2.WriteVersionControlConflictFiles(Assert.Single(await ws2.GetConflicts()));
        // Conflict files sit beside the original as a.base.sql, a.theirs.sql and a.ours.sql, the
        // last holding the local edit.
        Assert.Equal(["base\n", "theirs\n", "mine\n"], new[] { "base", "theirs", "ours" }.Select(s => File.ReadAllText(Path.Combine(ws2.LocalWorkspacePath, $"a.{s}.sql"))));
    }

    [Fact]
    public async Task Connection_test_reaches_the_collection_of_the_settings()
    {
        await Workspace("ws");
        // A session opened on the existing workspace folder reaches the collection of its
        // settings.
        Assert.True(await Session("ws").TestConnection());
        // Appending a character to the collection name makes the projects request come back not
        // found, raised as an EldeTiaException naming the requested path.
        var wrong = await Assert.ThrowsAsync<EldeTiaException>(() => Session("ws", collection + "x").TestConnection());
        Assert.Contains("DefaultCollectionx/_apis/projects was not found", wrong.Message);
    }
}
