/*
 * Drives the task-tracking connection dialog for Jira and for Azure DevOps against servers started
 * on a free local port, first with a wrong credential and then with the right one. Dialog builds
 * the view model through the client's factory and answers its parent-window request with a shown
 * owner window. Connect runs ConnectCommand and reads any message box that appears among that
 * owner's owned windows. After the accepted attempt, each test uses the session the dialog kept to
 * check the current user and to create a task, then read or search for it.
 */
using System.Reactive.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using AzureDevOpsServer;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels;
using EldeTia.Common;
using EldeTia.Common.Contracts.Models;
using EldeTia.Common.Interfaces;
using JiraServer;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Tests;

/// <summary>
/// The task-tracking connection dialog, made by the client's view model factory, filled in as a user would and
/// connected against the Jira and Azure DevOps stand-in servers on 127.0.0.1.
/// </summary>
public class TaskTrackingConnectionTests
{
    private static (ActivityConnectionViewModel Dialog, Window Owner) Dialog(ActivityVendor vendor)
    {
        // The factory supplies the dialog's services; after the vendor is chosen, the tests expect
        // CurrentContentModel to be that vendor's form and cast it.
        var dialog = TestApp.Services.GetRequiredService<IViewModelFactory>().CreateViewModel<ActivityConnectionViewModel>();
        dialog.SelectedActivityVendor = vendor;
        var owner = new Window();
        owner.Show();
        // The dialog gets its parent through this interaction; answering with owner ties its
        // message boxes to owner, where Connect looks for them.
        dialog.ParentWindowInteraction.RegisterHandler(context => context.SetOutput(owner));
        return (dialog, owner);
    }

    // Presses Connect; when the client answers with a message box, returns its title and text and closes it.
    private static async Task<string?> Connect(ActivityConnectionViewModel dialog, Window owner)
    {
        // ToTask starts the command now; the loop waits until it finishes or an owned window
        // appears, so that a box can be read and closed before run is awaited.
        var run = dialog.ConnectCommand.Execute().ToTask();
        while (!run.IsCompleted && owner.OwnedWindows.Count == 0)
            await Task.Delay(20);
        string? shown = null;
        if (owner.OwnedWindows.FirstOrDefault() is { } box)
        {
            // Joins the box title and the text of its single SelectableTextBlock as "Title: text";
            // Single throws if the box holds none or several.
            shown = $"{box.Title}: {box.GetLogicalDescendants().OfType<SelectableTextBlock>().Single().Text}";
            box.Close();
        }
        await run;
        return shown;
    }

    [AvaloniaFact]
    public async Task Jira_dialog_connects_a_session_that_works_and_reports_a_wrong_api_key()
    {
        // Port 0 lets the server take a free port, which is read back afterwards through
        // JiraStandIn.Url.
        await using var server = JiraStandIn.Build(["--port", "0", "--api-key", "secret-key", "--user", "alice@example.com=Alice Smith", "--project", "DS=DataSuite"]);
        await server.StartAsync();
        var (dialog, owner) = Dialog(ActivityVendor.Jira);
        var form = Assert.IsType<ActivityConnectionJiraViewModel>(dialog.CurrentContentModel);
        form.ServerUrl = JiraStandIn.Url(server);
        form.Username = "alice@example.com";
        form.ApiKey = "wrong-key";

        // The same dialog is connected twice, so the refused attempt must leave it reusable; the
        // accepted attempt returns null because no box is shown.
        var refused = await Connect(dialog, owner);
        form.ApiKey = "secret-key";
        var accepted = await Connect(dialog, owner);

        Assert.StartsWith("Task Tracking Connection Failed: Jira refused the credentials (401 Unauthorized)", refused);
        Assert.Null(accepted);
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        var session = Assert.IsAssignableFrom<ITaskTrackingOperations>(dialog.ActivitySession);
        Assert.Equal("Alice Smith", (await session.GetCurrentUserAsync()).Value.DisplayName);
        var task = (await session.CreateTaskAsync(new CreateTaskRequest { TaskType = "Task", Title = "Deploy billing schema", ProjectKey = "DS" })).Value;
        // The description read back through the dialog's ActivitySession must equal the title the
        // task was created with.
        Assert.Equal("Deploy billing schema", await dialog.ActivitySession.GetTaskDescription(task.Id));
    }

    [AvaloniaFact]
    public async Task Azure_dialog_connects_a_session_that_works_and_reports_a_wrong_token()
    {
        await using var server = AzureDevOpsStandIn.Build(["--port", "0", "--token", "good-pat", "--user", "alice@example.com=Alice Smith", "--project", "Billing"]);
        await server.StartAsync();
        var (dialog, owner) = Dialog(ActivityVendor.Azure);
        var form = Assert.IsType<ActivityConnectionAzureViewModel>(dialog.CurrentContentModel);
        // Personal access token authentication is selected so that PersonalAccessToken is the
        // credential checked on connect.
        form.SelectedAuthentication = Authentication.PersonalAccessToken;
        form.ServerUrl = AzureDevOpsStandIn.Url(server);
        form.CollectionName = "DefaultCollection";
        form.ProjectName = "Billing";
        form.PersonalAccessToken = "bad-pat";

        var refused = await Connect(dialog, owner);
        form.PersonalAccessToken = "good-pat";
        var accepted = await Connect(dialog, owner);

        Assert.StartsWith("Task Tracking Connection Failed: Azure DevOps refused the credentials (401 Unauthorized)", refused);
        Assert.Null(accepted);
        var session = Assert.IsAssignableFrom<ITaskTrackingOperations>(dialog.ActivitySession);
        var task = (await session.CreateTaskAsync(new CreateTaskRequest { TaskType = "Task", Title = "Rebuild invoice indexes" })).Value;
        // A text search for "invoice" must return exactly one task, with the Id of the one just
        // created.
        var found = (await session.SearchTasksAsync(new TaskSearchQuery { TextSearch = "invoice" })).Value;
        Assert.Equal(task.Id, Assert.Single(found.Tasks).Id);
        Assert.Equal("Alice Smith", (await session.GetCurrentUserAsync()).Value.DisplayName);
    }
}
