/*
 * Drives the release workflow against a local tracker server and a real git origin, and tests its
 * deployment file and push steps on their own. The first test walks the workflow tab from the task
 * id to the push, then checks what reached origin and the attachment on the issue. The other tests
 * build one step view model directly, with services from TestApp, and check one rule each.
 * Settings and the activity session live in the shared service provider, so tests that change them
 * set them back before they end.
 */
using System.Reactive.Linq;
using System.Text;
using Avalonia.Headless.XUnit;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels;
using EldeTia.Common;
using EldeTia.Common.Contracts.Models;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Extensions;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation;
using EldeTia.Jira;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using JiraServer;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Tests;

// The Release Workflow tab, opened from the main menu's command on a workspace as Create New Workspace makes it.
public class ReleaseWorkflowTests
{
    [AvaloniaFact]
    public async Task Workflow_for_a_jira_task_attaches_the_deployment_file_of_the_commit_and_pushes_it()
    {
        // Port 0 lets the operating system pick a free port; jira exposes the server's issues so
        // the attachment can be read at the end.
        await using var server = JiraStandIn.Build(["--port", "0", "--api-key", "key", "--user", "alice@example.com=Alice", "--project", "DS=DataSuite"], out var jira);
        await server.StartAsync();
        var tasks = new JiraTaskTrackingSession(new JiraActivityConnectionSettings { ServerUrl = JiraStandIn.Url(server), Username = "alice@example.com", ApiKey = "key".ToSecureString() });
        // Creates the server's only issue, referred to below as DS-1.
        await tasks.CreateTaskAsync(new CreateTaskRequest { TaskType = "Task", Title = "Release billing tables", ProjectKey = "DS" });

        var (window, vm, folder, origin) = await GitScreensTests.OpenPushedWorkspaceAsync();
        Directory.CreateDirectory(Path.Combine(folder, "components", "Reference"));
        File.WriteAllText(Path.Combine(folder, "components", "Reference", "a.sql"), "select 1;");
        File.WriteAllText(Path.Combine(folder, "components", "Reference", "b.sql"), "select 3;");
        GitScreensTests.Git(folder, "add", "-A");
        // The commit's message starts with the task id and adds the two component files that the
        // deployment file must list.
        GitScreensTests.Git(folder, "commit", "-qm", "DS-1 billing tables");

        var activity = TestApp.Services.GetRequiredService<IActivityService>();
        // Points the workflow at the tracker session created above. It is cleared to null at the
        // end because the services are shared across tests.
        activity.ActivitySession = tasks;
        await vm.OpenReleaseWorkflowCommand.Execute();
        var workflow = vm.ViewModels.OfType<ReleaseWorkflowViewModel>().Single();
        workflow.WorkItemStep!.WorkItemId = "DS-1";
        // The step may still be looking up a ticket of its own, and a lookup that starts later
        // cancels the one Next started: then Next is pressed once more, as a user would.
        for (var press = 0; press < 2 && workflow.CommitStep?.PendingChangesViewModel is null; press++)
            await workflow.GoForwardCommand.Execute();
        var outgoing = Assert.IsType<VersionControlGitOutgoingViewModel>(workflow.CommitStep!.PendingChangesViewModel);
        // Waits until the commit step lists the one commit made above.
        await TestApp.Until(() => outgoing.CommittedEntries.Count == 1);
        await workflow.GoForwardCommand.Execute();
        // The two files in that commit give two deployment items.
        Assert.Equal(2, workflow.DeploymentFileStep!.ItemCount);
        await workflow.GoForwardCommand.Execute();
        await workflow.PushStep!.PushCommand.Execute();

        Assert.Equal("Finalized successfully.", workflow.PushStep.StatusMessage);
        Assert.Equal("DS-1 billing tables", GitScreensTests.Git(origin, "log", "-1", "--format=%s"));
        // The attachment is decoded as UTF-8 and must name both component paths.
        var attached = Encoding.UTF8.GetString(jira.Issues.Single().Attachments.Single(a => a.FileName == "deployment.xml").Content);
        Assert.Contains("components/Reference/a.sql", attached);
        Assert.Contains("components/Reference/b.sql", attached);

        // Once the tab is closed its commit step no longer records commits.
        await workflow.PushStep.CloseCommand.Execute();
        Assert.DoesNotContain(workflow, vm.ViewModels);
        TestApp.Services.GetRequiredService<IEventAggregatorService>().PublishOnCurrentThread(new VersionControlEvent(VersionControlEventType.Commit, "abc1234", ["c.sql"]));
        Assert.Empty(workflow.CommitStep.AccumulatedCommits);
        activity.ActivitySession = null;
        window.Close();
    }

    [AvaloniaFact]
    public async Task Deployment_file_step_leaves_an_unreadable_workspace_file_as_it_is()
    {
        var (window, _, folder) = await TestApp.OpenMainWindowAsync();
        var settings = TestApp.Services.GetRequiredService<IWorkflowSettingsService>();
        // Deployment files are stored in the workspace at releases/DS-7/DS-7.xml, and a file that
        // is not a deployment file is placed there first.
        settings.Settings.DeploymentFileStorage = DeploymentStorageMode.Workspace;
        settings.Settings.WorkspaceFolderPattern = "/releases/{TaskId}/{TaskId}.xml";
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "releases", "DS-7")).FullName, "DS-7.xml");
        File.WriteAllText(file, "not a deployment file");

        var step = new DeploymentFileSubViewModel(TestApp.Services.GetRequiredService<IViewModelFactory>(), settings);
        // One commit touching one file yields one item.
        await step.InitializeAsync("DS-7", null!, [new CommitRecord("1111111aaaa", "DS-7 a", DateTime.Now, ["components/Reference/a.sql"])]);
        Assert.Equal(1, step.ItemCount);
        // Prompting to save must report success and leave the existing file's text untouched.
        Assert.True(await step.PromptSaveIfDirtyAsync());
        Assert.Equal("not a deployment file", File.ReadAllText(file));

        // Reloads the settings so the changes made above do not carry into other tests.
        settings.Load();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Dragged_deployment_rows_land_before_the_drop_row()
    {
        var (window, _, _) = await TestApp.OpenMainWindowAsync();
        var step = new DeploymentFileSubViewModel(TestApp.Services.GetRequiredService<IViewModelFactory>(), TestApp.Services.GetRequiredService<IWorkflowSettingsService>());
        await step.InitializeAsync("", null!, [new CommitRecord("3333333cccc", "rows", DateTime.Now,
            ["components/Reference/a.sql", "components/Reference/b.sql", "components/Reference/c.sql", "components/Reference/d.sql"])]);
        var deployment = step.DeploymentViewModel!;
        string[] Order() => deployment.OrderedItems.Select(i => i.ProxiedObject.Path!).ToArray();
        var start = Order();
        // Moving the first of four rows to index 3 puts it before the row at index 3: rows p0, p1,
        // p2, p3 become p1, p2, p0, p3.
        deployment.MoveItemsToIndex([deployment.OrderedItems[0]], 3);
        Assert.Equal([start[1], start[2], start[0], start[3]], Order());
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_deployment_file_that_git_will_not_commit_stops_the_push()
    {
        var (window, _, folder, origin) = await GitScreensTests.OpenPushedWorkspaceAsync();
        // deployments/ is ignored and that rule is committed, so git will not add the deployment
        // file written there.
        File.WriteAllText(Path.Combine(folder, ".gitignore"), "deployments/\n");
        GitScreensTests.Git(folder, "add", "-A");
        GitScreensTests.Git(folder, "commit", "-qm", "ignore deployments");
        Directory.CreateDirectory(Path.Combine(folder, "deployments"));
        File.WriteAllText(Path.Combine(folder, "deployments", "deployment.xml"), "<Deployment />");
        var push = new PushSubViewModel(TestApp.Services.GetRequiredService<IVersionControlSessionService>()) { IsGitMode = true };
        // The push step is given the head commit and the path of the ignored deployment file.
        push.SetContext([new CommitRecord(GitScreensTests.Git(folder, "rev-parse", "HEAD"), "ignore deployments", DateTime.Now)],
            "deployment.xml", 1, null, deploymentFilePath: Path.Combine(folder, "deployments", "deployment.xml"));

        await push.PushCommand.Execute();

        // The Push action must fail, and origin must still have initial as its newest commit, so
        // nothing was pushed.
        Assert.Equal(FinalizeActionStatus.Failed, push.Actions.Single(a => a.Name == "Push").Status);
        Assert.Equal("initial", GitScreensTests.Git(origin, "log", "-1", "--format=%s"));
        window.Close();
    }
}
