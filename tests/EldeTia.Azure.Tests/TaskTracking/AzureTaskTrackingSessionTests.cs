/*
 * Runs AzureTaskTrackingSession against an in-process Azure DevOps server that AzureDevOpsStandIn
 * builds from command-line style arguments, covering work items, transitions, comments, links,
 * attachments, commit links, pipelines, authentication and project metadata.
 * AzureDevOpsServerFixture starts the server once per test class through IClassFixture and hands
 * out sessions bound to its URL. The tests of one class therefore share one server and its data,
 * while xUnit gives each test a fresh class instance and so a fresh session. Work items made by
 * one test stay visible to the others, so each test asserts only on items it created or on text no
 * other test uses.
 */
using AzureDevOpsServer;
using EldeTia.Common.Contracts.Models;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Extensions;
using Microsoft.AspNetCore.Builder;

namespace EldeTia.Azure.Tests.TaskTracking;

public sealed class AzureDevOpsServerFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public string Url { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the server bind any free port. The tests expect the good token to act as the
        // first listed user: that user is the comment author, the current user and "me" in
        // searches.
        App = AzureDevOpsStandIn.Build(["--port", "0", "--token", "good-pat", "--user", "alice@example.com=Alice Smith", "--user", "bob@example.com=Bob Jones",
                                        "--project", "Billing", "--repo", "Billing/billing-db", "--pipeline", "Billing/release"]);
        await App.StartAsync();
        // Read only after StartAsync, since with port 0 the real port is known only once the
        // server is listening.
        Url = AzureDevOpsStandIn.Url(App);
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    /// <summary>
    /// The default token matches the one the server accepts; null leaves PersonalAccessToken null
    /// through the null-conditional call, which the missing-token test relies on.
    /// </summary>
    public AzureTaskTrackingSession Session(string? token = "good-pat") => new(new AzureActivityConnectionSettings
    {
        ServerUrl = Url, CollectionName = "DefaultCollection", ProjectName = "Billing", PersonalAccessToken = token?.ToSecureString()
    });
}

public class AzureTaskTrackingSessionTests(AzureDevOpsServerFixture server) : IClassFixture<AzureDevOpsServerFixture>
{
    /// <summary>
    /// Built per test, because xUnit makes a new instance of this class for each test, but every
    /// session talks to the same fixture server.
    /// </summary>
    private readonly AzureTaskTrackingSession _session = server.Session();

    /// <summary>
    /// The Markdown in the description is expected to come back as plain text ("Ship the release"),
    /// as the search test checks.
    /// </summary>
    private async Task<TrackedTask> Create(string title, string? parentId = null, params string[] labels) =>
        (await _session.CreateTaskAsync(new CreateTaskRequest { TaskType = "Task", Title = title, Labels = labels, ParentId = parentId, Description = "Ship **the** release" })).Value;

    [Fact]
    public async Task Created_task_is_found_by_search()
    {
        // Assigning the token's user makes Assignee "me" match; Status "New" holds because the
        // task was just created; the label filter "db" matches one of the two labels.
        var task = await Create("Deploy invoice schema", null, "release", "db");
        await _session.UpdateTaskAsync(task.Id, new UpdateTaskRequest { Assignee = "alice@example.com", Priority = "1" });

        var found = await _session.SearchTasksAsync(new TaskSearchQuery { TextSearch = "invoice", Assignee = "me", Labels = ["db"], Status = "New", TaskType = "Task" });

        var hit = Assert.Single(found.Value.Tasks);
        Assert.Equal(task.Id, hit.Id);
        Assert.Equal("Alice Smith", hit.Assignee);
        Assert.Equal("1", hit.Priority);
        // The labels are expected back in the order they were given.
        Assert.Equal(["release", "db"], hit.Labels);
        Assert.Equal("Ship the release", hit.Description);
        // GetTaskDescription is expected to return the task's title, not its Description field.
        Assert.Equal("Deploy invoice schema", await _session.GetTaskDescription(task.Id));
    }

    [Fact]
    public async Task Transition_moves_the_task_and_the_current_state_is_refused()
    {
        var task = await Create("Rebuild indexes");

        // A lowercase state name is accepted and comes back as "Active", and the Markdown in the
        // comment is stored as plain text.
        var moved = await _session.TransitionTaskAsync(task.Id, "active", "Starting *now*");
        var again = await _session.TransitionTaskAsync(task.Id, "Active");

        Assert.Equal("Active", moved.Value.Status);
        Assert.Equal("Starting now", Assert.Single((await _session.GetCommentsAsync(task.Id)).Value).Body);
        // Moving to the state the task is already in fails, and the message lists only the other
        // states.
        Assert.True(again.IsFailed);
        Assert.Contains("Available: New, Resolved, Closed, Removed", again.Errors[0].Message);
    }

    [Fact]
    public async Task Comments_are_added_and_listed_oldest_first()
    {
        var task = await Create("Comment me");

        // The heading and list markers are expected to be dropped and the line break kept, so this
        // body reads back as "Checked\none".
        var added = await _session.AddCommentAsync(task.Id, "## Checked\n- one");
        await _session.AddCommentAsync(task.Id, "second");

        Assert.Equal("Alice Smith", added.Value.Author);
        Assert.Equal(["Checked\none", "second"], (await _session.GetCommentsAsync(task.Id)).Value.Select(c => c.Body));
    }

    [Fact]
    public async Task Tasks_are_linked_and_a_second_parent_replaces_the_first()
    {
        var epic = await Create("Epic");
        var other = await Create("Other epic");
        // The child gets its first parent at creation, which the assertion on child.ParentId
        // checks.
        var child = await Create("Child", epic.Id);

        var related = await _session.LinkTasksAsync(new LinkTasksRequest { LinkType = "Related", InwardTaskId = child.Id, OutwardTaskId = other.Id, Comment = "same area" });
        var unknown = await _session.LinkTasksAsync(new LinkTasksRequest { LinkType = "Haunts", InwardTaskId = child.Id, OutwardTaskId = other.Id });
        // An explicit Parent link is refused while the child already has a parent, yet setting
        // ParentId through UpdateTaskAsync replaces the parent.
        var secondParent = await _session.LinkTasksAsync(new LinkTasksRequest { LinkType = "Parent", InwardTaskId = child.Id, OutwardTaskId = other.Id });
        var reparented = await _session.UpdateTaskAsync(child.Id, new UpdateTaskRequest { ParentId = other.Id });

        Assert.Equal(epic.Id, child.ParentId);
        Assert.True(related.IsSuccess);
        Assert.Contains("Link type 'Haunts' does not exist", unknown.Errors[0].Message);
        Assert.Contains("only one Parent link", secondParent.Errors[0].Message);
        Assert.Equal(other.Id, reparented.Value.ParentId);
    }

    [Fact]
    public async Task Basket_attachment_reads_back_the_latest_upload()
    {
        var task = await Create("Basket holder");

        await _session.SetWorkItemAttachmentContent(task.Id, "basket.xml", "<basket v='1'/>", "EldeTia Basket");
        // The second upload reuses the name with no comment; reading the name returns the newer
        // content, and a name never uploaded gives null rather than a failure.
        await _session.SetWorkItemAttachmentContent(task.Id, "basket.xml", "<basket v='2'/>", null);

        Assert.Equal("<basket v='2'/>", await _session.GetWorkItemAttachmentContent(task.Id, "basket.xml"));
        Assert.Null(await _session.GetWorkItemAttachmentContent(task.Id, "deployment.xml"));
        Assert.True(await _session.DeleteWorkItemAttachment(task.Id, "basket.xml"));
        // After two uploads under one name, a single delete is expected to leave no attachments
        // listed.
        Assert.Empty(await _session.ListWorkItemAttachments(task.Id));
    }

    [Fact]
    public async Task Commits_linked_to_a_child_are_found_from_the_parent_and_a_pipeline_is_queued()
    {
        var parent = await Create("Release 1.0");
        var child = await Create("Fix", parent.Id);
        // Collection, project and the repository name from "--repo Billing/billing-db" form the
        // remote URL the server recognises.
        var remote = $"{server.Url}/DefaultCollection/Billing/_git/billing-db";

        await _session.LinkCommitAsync(child.Id, "abc123", remote, CancellationToken.None);
        var (_, buildNumber) = await _session.TriggerPipelineAsync("release", "main", CancellationToken.None);

        Assert.True(_session.CanLinkCommits(remote));
        Assert.False(_session.CanLinkCommits("https://github.com/x/billing-db"));
        // The commit is linked only to the child, so it is found from the parent only when
        // children are included (true) and not otherwise.
        Assert.Equal(["abc123"], _session.GetCommits(parent.Id, true));
        Assert.Empty(_session.GetCommits(parent.Id, false));
        // "release" names the pipeline registered with --pipeline; the build number is expected to
        // be eight digits, a dot and one or more digits.
        Assert.Matches(@"^\d{8}\.\d+$", buildNumber);
    }

    [Fact]
    public async Task Wrong_or_missing_token_is_refused()
    {
        // A wrong token is expected to fail with the HTTP 401 text, while a missing token fails
        // with a message naming the personal access token.
        var wrong = await server.Session("bad-pat").TestConnection();
        var missing = await server.Session(null).GetCurrentUserAsync();

        Assert.Contains("401 Unauthorized", wrong.Errors[0].Message);
        Assert.Contains("personal access token", missing.Errors[0].Message);
        // The shared good-token session still works after the refused ones.
        Assert.Equal("Alice Smith", (await _session.GetCurrentUserAsync()).Value.DisplayName);
    }
}

/// <summary>
/// A separate class gets its own fixture instance and thus its own server, with none of the work
/// items created above.
/// </summary>
public class AzureMetadataTests(AzureDevOpsServerFixture server) : IClassFixture<AzureDevOpsServerFixture>
{
    private readonly AzureTaskTrackingSession _session = server.Session();

    [Fact]
    public async Task Metadata_is_read_from_the_connected_project()
    {
        var fields = (await _session.GetTaskFieldsAsync("Bug")).Value;
        var priorities = (await _session.GetPrioritiesAsync()).Value;
        var links = (await _session.GetLinkTypesAsync()).Value;

        Assert.Contains("User Story", (await _session.GetTaskTypesAsync()).Value.Select(t => t.Name));
        // The Active state of a Task is expected to sit in the InProgress category.
        Assert.Equal("InProgress", (await _session.GetAvailableStatusesAsync("Task")).Value.Single(s => s.Name == "Active").Category);
        Assert.Equal("identity", fields.Single(f => f.Id == "System.AssignedTo").FieldType);
        Assert.True(fields.Single(f => f.Id == "System.Title").IsRequired);
        Assert.Equal(["1", "2", "3", "4"], priorities.Select(p => p.Name));
        // Priority "1", listed first, is expected to carry SortOrder 4.
        Assert.Equal(4, priorities[0].SortOrder);
        Assert.Contains(links, l => l is { Name: "Child", InwardDescription: "Parent" });
        // Child is listed with Parent as its inward description, and the AttachedFile relation is
        // kept out of the link types.
        Assert.DoesNotContain(links, l => l.Name == "AttachedFile");
        Assert.Equal("Billing", Assert.Single((await _session.GetProjectsAsync()).Value).Key);
        // A partial name is expected to find the second configured user, whose email comes back in
        // EmailAddress.
        Assert.Equal("bob@example.com", Assert.Single((await _session.SearchUsersAsync("bob")).Value).EmailAddress);
    }
}
