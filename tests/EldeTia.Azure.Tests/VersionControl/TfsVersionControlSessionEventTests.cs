/*
 * Records each VersionControlEvent that a TfsVersionControlSession publishes through a shared
 * EventAggregatorService and asserts the exact sequence each operation produces. InitializeAsync
 * starts a local Azure DevOps Server app over a TFVC folder under a fresh temp root, then
 * subscribes the test class, so Handle appends every delivered message to published. Each test
 * builds workspaces through Workspace, clears published after its setup, then compares the event
 * types of one operation in order. DisposeAsync stops the app before deleting the temp root, which
 * holds both the server folder and the workspaces.
 */
using AzureDevOpsServer;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Services;
using EldeTia.Foundation;
using EldeTia.VersionControl.VersionControl;
using Microsoft.AspNetCore.Builder;

namespace EldeTia.Azure.Tests.VersionControl;

// The VersionControlEvents TfsVersionControlSession publishes at each TFVC operation, as the client's views read them,
// against the Azure DevOps Server stand-in serving a TFS stand-in collection folder.
public sealed class TfsVersionControlSessionEventTests : IAsyncLifetime, IHandle<VersionControlEvent>
{
    /// <summary>
    /// Lets every session call read as passing no cancellation.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own server and workspace folders
    /// under this root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("tfs-events-").FullName;
    /// <summary>
    /// Every session built by Workspace publishes into this aggregator.
    /// </summary>
    private readonly EventAggregatorService events = new();
    /// <summary>
    /// Events in arrival order; tests clear it after setup so assertions see only the operation
    /// under test.
    /// </summary>
    private readonly List<VersionControlEvent> published = [];
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test, hence the null-forgiving
    /// initializer.
    /// </summary>
    private WebApplication app = null!;
    private string collection = null!;

    /// <summary>
    /// Explicit interface implementation keeps Handle off the class's public surface; it runs for
    /// each event the aggregator delivers to this subscriber.
    /// </summary>
    void IHandle<VersionControlEvent>.Handle(VersionControlEvent message) => published.Add(message);

    public async Task InitializeAsync()
    {
        var server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
        // The --tfvc argument points the app at the server folder, and the --token value is the
        // same string each session sends as its PersonalAccessToken.
        app = AzureDevOpsStandIn.Build(["--port", "0", "--token", "pat", "--user", "alice@example.com=Alice", "--project", "Proj", "--tfvc", server]);
        await app.StartAsync();
        // Sessions and CreateWorkspaceAsync address the DefaultCollection under the started app's
        // base URL.
        collection = AzureDevOpsStandIn.Url(app) + "/DefaultCollection";
        events.Subscribe(this);
    }

    public async Task DisposeAsync()
    {
        // The app is disposed before the folder it serves is deleted.
        await app.DisposeAsync();
        Directory.Delete(root, true);
    }

    private async Task<TfsVersionControlSession> Workspace(string name)
    {
        // Passing events as the third argument is what makes the session publish into this test's
        // aggregator; the workspace folder sits under root, named by the caller.
        var session = new TfsVersionControlSession(new AzureActivityConnectionSettings { ServerUrl = collection, PersonalAccessToken = "pat".ToSecureString() }, Path.Combine(root, name), events);
        // Maps $/Proj onto the session's folder, which publishes the single WorkspaceMapped event
        // the first test expects.
        await session.CreateWorkspaceAsync(collection, "$/Proj", session.LocalWorkspacePath, null, None);
        return session;
    }

    private async Task<int> CheckIn(TfsVersionControlSession session, string file, string text)
    {
        // The file has to exist on disk before it can be pended.
        File.WriteAllText(Path.Combine(session.LocalWorkspacePath, file), text);
        await session.PendChanges([file], None);
        // The file goes in as a workspace-relative name; the returned changeset number is what the
        // first test matches against the check-in event's Context.
        return await session.CheckIn("change", [], [file], None);
    }

    /// <summary>
    /// Projects the recorded events to their types in publication order.
    /// </summary>
    private List<VersionControlEventType> Types() => published.Select(e => e.EventType).ToList();

    [Fact]
    public async Task Workspace_pend_and_check_in_tell_the_pending_changes_and_the_check_in_readers()
    {
        var ws = await Workspace("ws");
        Assert.Equal([VersionControlEventType.WorkspaceMapped], Types());
        published.Clear();

        var changeset = await CheckIn(ws, "a.sql", "one");

        // One pend and check-in fan out into six events in this fixed order; CheckinCompleted and
        // CheckInCompleted are distinct members and both are expected.
        Assert.Equal([VersionControlEventType.PendingChangesUpdated, VersionControlEventType.CheckinCompleted, VersionControlEventType.CheckInCompleted,
            VersionControlEventType.CheckedIn, VersionControlEventType.ChangesetUpdated, VersionControlEventType.CommitComplete], Types());
        // Index 2 is CheckInCompleted in the sequence above, the event carrying the changeset
        // label and the checked-in paths.
        var checkIn = published[2];
        Assert.Equal($"Changeset {changeset}", checkIn.Context);
        Assert.Equal(["a.sql"], checkIn.Paths);
    }

    [Fact]
    public async Task Undo_tells_the_pending_changes_reader()
    {
        var ws = await Workspace("ws");
        File.WriteAllText(Path.Combine(ws.LocalWorkspacePath, "b.sql"), "bee");
        await ws.PendChanges(["b.sql"], None);
        // Pending before clearing isolates the undo's own events.
        published.Clear();

        await ws.UndoPendingChanges(["b.sql"], None);
        // Undo publishes its completion before the pending-changes refresh, the reverse of the
        // pend-then-check-in order.
        Assert.Equal([VersionControlEventType.UndoCompleted, VersionControlEventType.PendingChangesUpdated], Types());
    }

    [Fact]
    public async Task Get_latest_tells_the_incoming_pending_changes_and_status_bar_readers()
    {
        var ws1 = await Workspace("ws1");
        var ws2 = await Workspace("ws2");
        // Changeset 1 from ws1 is not yet in ws2, so ws2's pull has something to get.
        await CheckIn(ws1, "a.sql", "one");
        published.Clear();

        await ws2.Pull(None);
        // Only ws2's pull publishes after the clear, and it yields these three events.
        Assert.Equal([VersionControlEventType.GetLatestComplete, VersionControlEventType.ChangesetUpdated, VersionControlEventType.Pull], Types());
    }

    [Fact]
    public async Task A_version_written_into_the_workspace_is_a_checkout_and_one_written_elsewhere_is_not()
    {
        var ws = await Workspace("ws");
        await CheckIn(ws, "a.sql", "one");
        published.Clear();

        // A target outside the workspace folder publishes nothing.
        await ws.WriteVersionControlEntry("1", "a.sql", Path.Combine(root, "copy.sql"), None);
        Assert.Empty(published);

        // Changeset 1 is the one CheckIn created above.
        await ws.WriteVersionControlEntry("1", "a.sql", Path.Combine(ws.LocalWorkspacePath, "a.sql"), None);
        // gone.sql was never checked in, so the write throws, yet its checkout events are still
        // published.
        await Assert.ThrowsAsync<FileNotFoundException>(() => ws.WriteVersionControlEntry("1", "gone.sql", Path.Combine(ws.LocalWorkspacePath, "gone.sql"), None));
        // Each write into the workspace publishes a checking and checked pair naming its one path,
        // the failed write included.
        Assert.Equal([(VersionControlEventType.CheckingOutChange, "a.sql"), (VersionControlEventType.CheckedOutChange, "a.sql"),
            (VersionControlEventType.CheckingOutChange, "gone.sql"), (VersionControlEventType.CheckedOutChange, "gone.sql")], published.Select(e => (e.EventType, Assert.Single(e.Paths))));
        // Only the failed write's closing event carries the CheckoutFailed context.
        Assert.Equal("CheckoutFailed", published[3].Context);
        Assert.NotEqual("CheckoutFailed", published[1].Context);
    }
}
