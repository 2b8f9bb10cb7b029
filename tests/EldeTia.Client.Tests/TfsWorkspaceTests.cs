using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using EldeTia.Azure;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using EldeTia.Foundation;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Tests;

// The client's TFS view models on a TfsVersionControlSession, which runs EldeTia.TfvcHelper against a server folder.
public class TfsWorkspaceTests
{
    private static Window? Owned(Window main, Func<Window, bool> match) => main.OwnedWindows.FirstOrDefault(match);

    [AvaloniaFact]
    public async Task File_added_in_a_workspace_made_by_the_setup_dialog_is_included_and_checked_in_from_pending_changes()
    {
        var services = TestApp.Services;
        ServiceLocator.Instance.ServiceProvider = services;
        var root = Directory.CreateTempSubdirectory("eldetia-tfs-").FullName;
        var server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
        var local = Directory.CreateDirectory(Path.Combine(root, "ws")).FullName;
        var main = new Window();
        main.Show();
        WindowHelper.Instance.ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { MainWindow = main };
        var factory = services.GetRequiredService<IViewModelFactory>();
        var sessions = services.GetRequiredService<IVersionControlSessionService>();

        var setup = factory.CreateViewModel<VersionControlSetupViewModel>(local);
        setup.TfsServerUrl = server;
        setup.TfsCollectionName = "DefaultCollection";
        setup.SelectedTfsServerPath = "$/Proj";
        await setup.SubmitTfvcCommand.Execute();
        Assert.Equal(VersionControlSetupResult.TfvcCreated, setup.SetupResult);
        var session = Assert.IsType<TfsVersionControlSession>(sessions.CurrentVersionControlSession);
        Assert.True(session.IsValid);
        Assert.Contains(sessions.VersionControlConnections.Connections, c => c.ConnectionString.Contains($"~ServerUrl={server}~"));

        File.WriteAllText(Path.Combine(local, "a.sql"), "select 1 from dual;");
        var pending = factory.CreateViewModel<VersionControlTfsPendingChangesViewModel>();
        await pending.Initialize();
        await TestApp.Until(() => pending.UnstagedEntries.Count == 1);
        Assert.Equal(("a.sql", VersionControlFileStatus.Add), (pending.UnstagedEntries[0].FilePath, pending.UnstagedEntries[0].FileStatus));

        await pending.IncludeAllCommand.Execute();
        await TestApp.Until(() => pending.StagedEntries.Count == 1 && pending.UnstagedEntries.Count == 0);
        Assert.Equal(VersionControlFileStatus.StagedAdd, pending.StagedEntries[0].FileStatus);

        // The pending changes tab opens the check-in dialog, which lists the pended changes only, not a new file left out;
        // its view model checks in and reports the changeset in a box.
        // The Release Workflow's commit step listens meanwhile and records the check-in once, by its number.
        var events = services.GetRequiredService<EldeTia.Common.Services.Interfaces.IEventAggregatorService>();
        var workflowCommits = new CommitSubViewModel(factory, sessions, events);
        File.WriteAllText(Path.Combine(local, "other.log"), "x");
        events.Subscribe(workflowCommits);
        var checkIn = pending.CheckInCommand.Execute().ToTask();
        await TestApp.Until(() => Owned(main, w => w.DataContext is VersionControlTfsCheckInViewModel) != null);
        var dialog = (VersionControlTfsCheckInViewModel)Owned(main, w => w.DataContext is VersionControlTfsCheckInViewModel)!.DataContext!;
        Assert.Equal("a.sql", Assert.Single(dialog.StagedEntries).FilePath);
        dialog.Comment = "first";
        var committing = dialog.CheckInCommand.Execute().ToTask();
        await TestApp.Until(() => Owned(main, w => w.Title is "Check-In Successful" or "Check-In Failed") != null);
        var box = Owned(main, w => w.Title is "Check-In Successful" or "Check-In Failed")!;
        Assert.Equal("Check-In Successful", box.Title);
        box.Close();
        await committing;
        await checkIn;
        await TestApp.Until(() => pending.StagedEntries.Count == 0 && pending.UnstagedEntries.Count == 1);
        workflowCommits.Unsubscribe();
        Assert.Equal("1", Assert.Single(workflowCommits.AccumulatedCommits).Sha);

        // New files a .tfignore names are not listed, in a folder named with / too, unless a ! line takes them back;
        // the .tfignore itself is, as an add.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(local, "logs")).FullName, "debug.log"), "x");
        File.WriteAllText(Path.Combine(local, "scratch.tmp"), "x");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(local, "src", "bin")).FullName, "x.dll"), "x");
        File.WriteAllText(Path.Combine(local, "keep.log"), "x");
        File.WriteAllText(Path.Combine(local, ".tfignore"), "logs/debug.log\n*.tmp\nbin/\n*.log\n!keep.log\n");
        await pending.RefreshCommand.Execute();
        await TestApp.Until(() => pending.UnstagedEntries.Select(e => e.FilePath).Order().SequenceEqual([".tfignore", "keep.log"]));

        // The change is on the server: a second workspace mapped to the same folder gets the file.
        await new TfsVersionControlSession(new() { ServerUrl = server }, Path.Combine(root, "ws2"))
            .CreateWorkspaceAsync(server, "$/Proj", Path.Combine(root, "ws2"), null, CancellationToken.None);
        Assert.Equal("select 1 from dual;", File.ReadAllText(Path.Combine(root, "ws2", "a.sql")));

        // Saving the same TFS settings while the server is down leaves the session in use current and open.
        Directory.Move(server, server + ".down");
        var connection = factory.CreateViewModel<VersionControlConnectionViewModel>();
        connection.SelectedVersionControlSystem = VersionControlSystem.Tfs;
        ((VersionControlConnectionTfsViewModel)connection.CurrentContentModel).ServerUrl = server;
        await connection.ConnectCommand.Execute();
        Directory.Move(server + ".down", server);
        Assert.Equal(DialogResult.OK, connection.DialogResult);
        Assert.Same(session, sessions.CurrentVersionControlSession);
        Assert.True(session.IsValid);

        // Reopening the folder as a client workspace builds a new session from the connection the setup dialog saved.
        var workspaces = services.GetRequiredService<IWorkspaceService>();
        Assert.True(await workspaces.CreateWorkspace(new DirectoryInfo(local), "Tfs"));
        Assert.True((await workspaces.OpenWorkspace(new DirectoryInfo(local))).IsSuccess);
        sessions.VersionControlSessionModel.CurrentVersionControlSession = null;
        await services.GetRequiredService<IInitializationService>().Initialize();
        var reopened = Assert.IsType<TfsVersionControlSession>(sessions.CurrentVersionControlSession);
        Assert.NotSame(session, reopened);
        Assert.True(reopened.IsValid);
        main.Close();
    }
}
