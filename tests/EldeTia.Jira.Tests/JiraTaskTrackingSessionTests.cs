/*
 * Tests JiraTaskTrackingSession against an in-process web server built by JiraStandIn, which is
 * configured with one accepted API key, two users and one project named DataSuite under key DS.
 * JiraServerFixture builds and starts that server once per test class through xUnit's
 * IAsyncLifetime. It publishes the server's URL and its in-memory store, and it creates sessions
 * signed in as the first user. Each test class takes the fixture through IClassFixture and builds
 * its own session. MarkdownToAdfTests needs no server and inspects the JSON that
 * MarkdownToAdf.Convert returns.
 */
using EldeTia.Common.Contracts.Models;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Extensions;
using JiraServer;
using Microsoft.AspNetCore.Builder;

namespace EldeTia.Jira.Tests;

public sealed class JiraServerFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public JiraStandIn Store { get; private set; } = null!;
    public string Url { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so the real address is only known
        // after StartAsync. The store comes back through the out parameter so that tests can read
        // server state directly, as the link test does.
        App = JiraStandIn.Build(["--port", "0", "--api-key", "secret-key", "--user", "alice@example.com=Alice Smith", "--user", "bob@example.com=Bob Jones", "--project", "DS=DataSuite"], out var store);
        Store = store;
        await App.StartAsync();
        // This must follow StartAsync, because with port 0 the bound address does not exist before
        // the server starts.
        Url = JiraStandIn.Url(App);
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    /// <summary>
    /// By default the session uses the key the server was started with. Passing any other key gives
    /// a session the server rejects, which is how Wrong_api_key_is_refused builds its failing
    /// session.
    /// </summary>
    public JiraTaskTrackingSession Session(string apiKey = "secret-key") => new(new JiraActivityConnectionSettings
    {
        ServerUrl = Url, Username = "alice@example.com", ApiKey = apiKey.ToSecureString()
    });
}

/// <summary>
/// xUnit creates a new instance of this class for each test but reuses the one fixture, so tasks
/// created by earlier tests stay on the server. Searches therefore pick out their task by unique
/// words or labels.
/// </summary>
public class JiraTaskTrackingSessionTests(JiraServerFixture server) : IClassFixture<JiraServerFixture>
{
    private readonly JiraTaskTrackingSession _session = server.Session();

    /// <summary>
    /// Every task is created in project DS with type Task and a Markdown description, and Value is
    /// read directly on the assumption that creation succeeded.
    /// </summary>
    private async Task<TrackedTask> Create(string title, params string[] labels) =>
        (await _session.CreateTaskAsync(new CreateTaskRequest { TaskType = "Task", Title = title, ProjectKey = "DS", Labels = labels, Description = "Ship **the** release" })).Value;

    [Fact]
    public async Task Created_task_is_found_by_search()
    {
        var me = (await _session.GetCurrentUserAsync()).Value;
        var task = await Create("Deploy billing schema", "release");
        await _session.UpdateTaskAsync(task.Id, new UpdateTaskRequest { Assignee = me.AccountId, Priority = "High" });

        // A new task that has not been transitioned has the status To Do. "me" stands for the
        // session's own user, whom the update above made the assignee, so all four filters match
        // the task.
        var found = await _session.SearchTasksAsync(new TaskSearchQuery { TextSearch = "billing", Assignee = "me", Labels = ["release"], Status = "To Do" });

        var hit = Assert.Single(found.Value.Tasks);
        Assert.Equal(task.Id, hit.Id);
        Assert.Equal("Alice Smith", hit.Assignee);
        Assert.Equal("High", hit.Priority);
        // The Markdown strong markers are stripped on read-back, so "Ship **the** release" comes
        // back as "Ship the release".
        Assert.Equal("Ship the release", hit.Description);
        Assert.Equal("Deploy billing schema", await _session.GetTaskDescription(task.Id));
    }

    [Fact]
    public async Task Transition_moves_the_task_and_an_unreachable_status_is_refused()
    {
        var task = await Create("Review indexes");

        var moved = await _session.TransitionTaskAsync(task.Id, "In Progress", "Starting *now*");
        // The task is already In Progress, so asking for In Progress again is not an available
        // transition. The failure message lists the statuses that can be reached from there.
        var again = await _session.TransitionTaskAsync(task.Id, "In Progress");

        Assert.Equal("In Progress", moved.Value.Status);
        // The transition comment is stored with its emphasis markers removed, so "Starting *now*"
        // reads back as "Starting now".
        Assert.Equal("Starting now", Assert.Single((await _session.GetCommentsAsync(task.Id)).Value).Body);
        Assert.True(again.IsFailed);
        Assert.Contains("Available: To Do, Done", again.Errors[0].Message);
    }

    [Fact]
    public async Task Comments_are_added_and_listed_oldest_first()
    {
        var task = await Create("Comment me");

        var added = await _session.AddCommentAsync(task.Id, "## Checked\n- one");
        await _session.AddCommentAsync(task.Id, "second");

        var comments = (await _session.GetCommentsAsync(task.Id)).Value;
        Assert.Equal("Alice Smith", added.Value.Author);
        // The heading and list markers are dropped and each block becomes its own line, so "##
        // Checked\n- one" reads back as "Checked\none". The order of the assertion shows that
        // comments are listed in the order they were added.
        Assert.Equal(["Checked\none", "second"], comments.Select(c => c.Body));
    }

    [Fact]
    public async Task Tasks_are_linked_by_link_type_name_and_an_unknown_type_fails()
    {
        var blocker = await Create("Blocker");
        var blocked = await _session.CreateTaskAsync(new CreateTaskRequest { TaskType = "Subtask", Title = "Blocked", ParentId = blocker.Id });

        // The link type is given by its name. The server's store keeps InwardTaskId and
        // OutwardTaskId exactly as they were sent, which the Links check below relies on.
        var linked = await _session.LinkTasksAsync(new LinkTasksRequest { LinkType = "Blocks", InwardTaskId = blocked.Value.Id, OutwardTaskId = blocker.Id });
        var unknown = await _session.LinkTasksAsync(new LinkTasksRequest { LinkType = "Haunts", InwardTaskId = blocked.Value.Id, OutwardTaskId = blocker.Id });

        Assert.True(linked.IsSuccess);
        Assert.Equal(blocker.Id, blocked.Value.ParentId);
        Assert.Contains(server.Store.Links, l => l.Type == "Blocks" && l.Inward == blocked.Value.Id && l.Outward == blocker.Id);
        Assert.Contains("Haunts", unknown.Errors[0].Message);
    }

    [Fact]
    public async Task Basket_attachment_reads_back_the_latest_upload()
    {
        var task = await Create("Basket holder");

        await _session.SetWorkItemAttachmentContent(task.Id, "basket.xml", "<basket v='1'/>", "EldeTia Basket");
        // The second upload uses the same file name and passes null as the last argument. Reading
        // that name afterwards returns the newer content.
        await _session.SetWorkItemAttachmentContent(task.Id, "basket.xml", "<basket v='2'/>", null);

        Assert.Equal("<basket v='2'/>", await _session.GetWorkItemAttachmentContent(task.Id, "basket.xml"));
        // A missing attachment name reads as null rather than as a failed result.
        Assert.Null(await _session.GetWorkItemAttachmentContent(task.Id, "deployment.xml"));
        Assert.True(await _session.DeleteWorkItemAttachment(task.Id, "basket.xml"));
        Assert.Empty(await _session.ListWorkItemAttachments(task.Id));
    }

    [Fact]
    public async Task Wrong_api_key_is_refused()
    {
        var session = server.Session("wrong-key");

        var test = await session.TestConnection();
        var user = await session.GetCurrentUserAsync();

        Assert.True(test.IsFailed);
        Assert.Contains("401 Unauthorized", test.Errors[0].Message);
        Assert.True(user.IsFailed);
        // A session with the correct key still connects, so the failures above come from the key
        // alone.
        Assert.True((await _session.TestConnection()).IsSuccess);
    }
}

/// <summary>
/// This is a separate test class, so xUnit gives it its own fixture and therefore its own fresh
/// server.
/// </summary>
public class JiraMetadataTests(JiraServerFixture server) : IClassFixture<JiraServerFixture>
{
    private readonly JiraTaskTrackingSession _session = server.Session();

    [Fact]
    public async Task Metadata_is_read_per_project_and_fields_need_a_project()
    {
        var types = (await _session.GetTaskTypesAsync("DS")).Value;
        var statuses = (await _session.GetAvailableStatusesAsync("Bug", "DS")).Value;
        var fields = (await _session.GetTaskFieldsAsync("Subtask", "DS")).Value;
        var priorities = (await _session.GetPrioritiesAsync()).Value;

        // Asking for task types with and without a project key gives the same names in the same
        // order.
        Assert.Equal(types.Select(t => t.Name), (await _session.GetTaskTypesAsync()).Value.Select(t => t.Name));
        Assert.Equal(["To Do", "In Progress", "Done"], statuses.Select(s => s.Name));
        Assert.True(fields.Single(f => f.Id == "parent").IsRequired);
        Assert.False(fields.Single(f => f.Id == "priority").IsRequired);
        Assert.Equal(("Highest", 5), (priorities[0].Name, priorities[0].SortOrder));
        Assert.Equal("DataSuite", Assert.Single((await _session.GetProjectsAsync()).Value).Name);
        Assert.Contains((await _session.GetLinkTypesAsync()).Value, l => l is { Name: "Blocks", OutwardDescription: "blocks", InwardDescription: "is blocked by" });
        // Fields are only given for a project, so asking for Task fields with no project key
        // fails.
        Assert.True((await _session.GetTaskFieldsAsync("Task")).IsFailed);
        Assert.Single((await _session.SearchUsersAsync("bob")).Value);
    }
}

public class MarkdownToAdfTests
{
    [Fact]
    public void Struck_and_raised_text_get_their_own_marks_and_stars_stay_strong()
    {
        // The paragraph's text nodes alternate between marked and plain text: "old" with strike, "
        // x", "2" with sup, " ", and "new" with strong. That is why the assertions read indices 0,
        // 2 and 4.
        var text = MarkdownToAdf.Convert("~~old~~ x^2^ **new**").GetProperty("content")[0].GetProperty("content");

        Assert.Equal("strike", text[0].GetProperty("marks")[0].GetProperty("type").GetString());
        // A superscript is not its own mark type: the mark carries "sup" in its attrs.type.
        Assert.Equal("sup", text[2].GetProperty("marks")[0].GetProperty("attrs").GetProperty("type").GetString());
        Assert.Equal("strong", text[4].GetProperty("marks")[0].GetProperty("type").GetString());
    }

    [Fact]
    public void Decoded_text_keeps_backslash_n_in_code_and_escaped_one_liners_still_unescape()
    {
        var content = MarkdownToAdf.Convert("Log in `C:\\new\\tmp`\n\n```\nprintf(\"a\\n\\t\");\n```").GetProperty("content");

        // Inside inline code the backslash sequences stay literal, so "C:\new\tmp" is not turned
        // into a newline and a tab. The code text is node 1 because "Log in " is node 0.
        Assert.Equal("C:\\new\\tmp", content[0].GetProperty("content")[1].GetProperty("text").GetString());
        Assert.Equal("printf(\"a\\n\\t\");", content[1].GetProperty("content")[0].GetProperty("text").GetString());
        // This input holds a literal backslash followed by n, and outside code it is unescaped
        // into a real line break. The result is a heading block plus a body block, two in all.
        Assert.Equal(2, MarkdownToAdf.Convert("# Title\\nBody").GetProperty("content").GetArrayLength());
    }
}
