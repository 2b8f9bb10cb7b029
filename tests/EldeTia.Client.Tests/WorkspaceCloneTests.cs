/*
 * Builds a Git repository holding a new workspace and makes a bare clone of it to serve as the
 * remote. It then runs the workspace picker's clone command and fills in the clone dialog. The
 * dialog appears as an owned window of the lifetime's main window; the test waits for it, points
 * it at the bare repository through a file URL, loads the branches and clones. Afterwards the
 * picker must hold the cloned folder as its confirmed workspace path, and the workspace service
 * must have that folder open.
 */
using System.Diagnostics;
using System.Reactive.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using EldeTia.Client.Views;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Workspace;
using EldeTia.VersionControl.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Tests;

/// <summary>
/// The workspace picker's Clone Repository, with a local bare repository holding a workspace as the remote.
/// </summary>
public class WorkspaceCloneTests
{
    [AvaloniaFact]
    public async Task Git_clone_opens_the_cloned_folder_as_the_workspace()
    {
        var root = Directory.CreateTempSubdirectory("eldetia-clone-").FullName;
        var source = Path.Combine(root, "source");
        Workspace.Create(Directory.CreateDirectory(source), "Shared");
        Git(source, "init", "-q", "-b", "main");
        Git(source, "add", ".");
        // The author name and email are passed with -c, so the commit does not rely on the
        // machine's Git configuration.
        Git(source, "-c", "user.name=T", "-c", "user.email=t@example.test", "commit", "-qm", "workspace");
        Git(root, "clone", "-q", "--bare", source, "remote.git");

        var owner = new Window();
        owner.Show();
        WindowHelper.Instance.ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { MainWindow = owner };
        var services = TestApp.Services;
        var picker = new WorkspaceSelectionViewModel(services.GetRequiredService<IPreferencesService>(), services.GetRequiredService<IWorkspaceService>(),
            services.GetRequiredService<IVersionControlSessionService>(), services.GetRequiredService<IEventAggregatorService>());
        var run = picker.CloneCommand.Execute().ToTask();
        // Waits until the dialog exists and is loaded, running dispatcher jobs each turn, before
        // reading its type and DataContext.
        while (owner.OwnedWindows.Count == 0 || !owner.OwnedWindows[0].IsLoaded)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        var dialog = Assert.IsType<VersionControlCloneWindow>(owner.OwnedWindows[0]);
        var clone = Assert.IsType<VersionControlCloneViewModel>(dialog.DataContext);
        clone.GitUrl = "file://" + Path.Combine(root, "remote.git");
        clone.LocalDirectory = Path.Combine(root, "cloned");
        await clone.LoadGitBranchesCommand.Execute().ToTask();
        // The dialog closes itself once the clone is made.
        clone.CloneCommand.Execute().Subscribe();
        // run completes once the picker's command has dealt with the closed dialog.
        await run;

        Assert.False(dialog.IsVisible);

        Assert.Equal(clone.LocalDirectory, picker.WorkspacePath);
        Assert.True(picker.WorkspaceConfirmed);
        Assert.Equal(clone.LocalDirectory, services.GetRequiredService<IWorkspaceService>().Current!.ProjectDirectory.FullName);
        owner.Close();
    }

    /// <summary>
    /// Starts git with each argument added separately, so paths need no quoting, and waits for it
    /// to exit; the exit code is not read.
    /// </summary>
    private static void Git(string dir, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = dir };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        p.WaitForExit();
    }
}
