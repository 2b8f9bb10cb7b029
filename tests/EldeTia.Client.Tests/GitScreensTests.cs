/*
 * Exercises the client's Git screens against real repositories. Each test creates a workspace with
 * a bare origin, changes files and branches with the git command line, then presses the screen's
 * buttons and types into its boxes, so view bindings are covered along with the commands. Results
 * are checked both in the controls and with git itself. Dialogs, including message boxes owned by
 * other dialogs, are found by searching owned windows recursively. Waits go through TestApp.Until
 * because the screens load and refresh asynchronously.
 */
using System.Diagnostics;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using EldeTia.Client.Views;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Tests;

// The Git screens driven through their own controls: what the views bind must reach the view models.
public class GitScreensTests
{
    /// <summary>
    /// Runs git with -C so it acts on dir, adding each argument separately so paths and messages
    /// containing spaces stay whole. Returns the trimmed standard output.
    /// </summary>
    internal static string Git(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in (string[])["-C", dir, .. args])
            start.ArgumentList.Add(arg);
        // The client's own background git status can hold .git/index.lock for a moment; a command it stops is run again.
        for (var attempt = 1; ; attempt++)
        {
            using var git = Process.Start(start)!;
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe can fill and stall git while the other is drained.
            var error = git.StandardError.ReadToEndAsync();
            var output = git.StandardOutput.ReadToEnd();
            git.WaitForExit();
            // Stops on success, on any failure that does not mention index.lock, or on the 50th
            // try (about 5 s of retries). On those failures the output is returned without
            // throwing.
            if (git.ExitCode == 0 || !error.Result.Contains("index.lock") || attempt == 50)
                return output.Trim();
            Thread.Sleep(100);
        }
    }

    /// <summary>A Git workspace whose first commit is pushed to a bare origin, open in the main window.</summary>
    internal static async Task<(MainWindow Window, MainViewModel ViewModel, string Folder, string Origin)> OpenPushedWorkspaceAsync()
    {
        var (window, vm, folder) = await TestApp.OpenMainWindowAsync(git: true);
        WindowHelper.Instance.ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { MainWindow = window };
        // A bare repository has no checked-out files, so pushes to any of its branches are
        // accepted.
        var origin = Directory.CreateTempSubdirectory("eldetia-origin-").FullName;
        Git(origin, "init", "-q", "--bare");
        // The identity is set in the workspace's own config so commits here and later in the test
        // have an author regardless of global settings.
        Git(folder, "config", "user.email", "tester@example.com");
        Git(folder, "config", "user.name", "Tester");
        File.WriteAllText(Path.Combine(folder, "a.sql"), "select 1;");
        Git(folder, "add", "-A");
        Git(folder, "commit", "-qm", "initial");
        Git(folder, "remote", "add", "origin", origin);
        // -u records origin as the branch's upstream, giving later pushes a target.
        Git(folder, "push", "-q", "-u", "origin", "HEAD");
        return (window, vm, folder, origin);
    }

    /// <summary>
    /// Searches depth-first: windows owned directly by owner first, then the dialogs owned by each
    /// of those. Returns null when nothing matches.
    /// </summary>
    private static Window? Dialog(Window owner, Func<Window, bool> match) =>
        owner.OwnedWindows.FirstOrDefault(match) ?? owner.OwnedWindows.Select(w => Dialog(w, match)).FirstOrDefault(w => w != null);

    /// <summary>
    /// Only effectively visible controls count, so controls on hidden tabs are skipped; First
    /// throws if none matches.
    /// </summary>
    private static T Find<T>(Visual root, Func<T, bool>? match = null) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().First(c => c.IsEffectivelyVisible && (match == null || match(c)));

    /// <summary>
    /// Matches a button whose Content is the text itself, or one that contains a TextBlock showing
    /// it.
    /// </summary>
    private static Button Button(Visual root, string content) =>
        Find<Button>(root, b => Equals(b.Content, content) || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == content));

    /// <summary>Presses a button: runs its bound command, which must be able to run, or its click handlers.</summary>
    private static void Click(Button button)
    {
        if (button.Command is { } command)
        {
            // Checking CanExecute first makes a disabled button fail the test with its label,
            // instead of running a command a user could not have run.
            Assert.True(command.CanExecute(button.CommandParameter), $"'{button.Content}' is disabled");
            command.Execute(button.CommandParameter);
        }
        else
        {
            button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        }
    }

    private static async Task<Window> DialogShown(Window main, Func<Window, bool> match)
    {
        await TestApp.Until(() => Dialog(main, match) != null);
        var dialog = Dialog(main, match)!;
        // Lays out the new dialog so its controls exist and are visible, which Find and Button
        // require.
        dialog.UpdateLayout();
        return dialog;
    }

    [AvaloniaFact]
    public async Task Outgoing_changes_lists_a_modified_and_a_new_file_stages_commits_and_pushes_them()
    {
        var (window, vm, folder, origin) = await OpenPushedWorkspaceAsync();
        // a.sql is tracked and modified while b.sql is new, so both appear as unstaged rows.
        File.WriteAllText(Path.Combine(folder, "a.sql"), "select 2;");
        File.WriteAllText(Path.Combine(folder, "b.sql"), "select 3;");

        ((ICommand)vm.ShowGitOutgoingCommand).Execute(null);
        await TestApp.Until(() => window.GetVisualDescendants().OfType<VersionControlGitOutgoingView>().Any());
        var view = window.GetVisualDescendants().OfType<VersionControlGitOutgoingView>().First();
        ListBox List(string name) => view.FindControl<ListBox>(name)!;
        await TestApp.Until(() => List("UnstagedListBox").ItemCount == 2);
        Assert.Equal(["a.sql", "b.sql"], List("UnstagedListBox").Items.Cast<VersionControlStatusEntry>().Select(e => e.FilePath).Order());

        Click(Button(view, "Stage All"));
        await TestApp.Until(() => List("StagedListBox").ItemCount == 2 && List("UnstagedListBox").ItemCount == 0);

        Click(Button(view, "Commit"));
        var commitDialog = await DialogShown(window, w => w is VersionControlGitCheckInView);
        commitDialog.FindControl<TextBox>("CommitMessageTextBox")!.Text = "two files";
        Click(Button(commitDialog, "Commit"));
        (await DialogShown(window, w => w.Title == "Commit Successful")).Close();
        // The dialog closes itself through the desktop lifetime, which the headless app does not have.
        commitDialog.Close();
        // Waits until git itself shows the new commit and the staged list has refreshed to empty.
        await TestApp.Until(() => Git(folder, "log", "-1", "--format=%s") == "two files" && List("StagedListBox").ItemCount == 0);

        // Push may not be runnable straight after the commit, so the test waits until it is.
        await TestApp.Until(() => Button(view, "Push").Command!.CanExecute(null));
        Click(Button(view, "Push"));
        // Checked in the bare origin, whose newest commit must carry the message typed in the
        // dialog.
        await TestApp.Until(() => Git(origin, "log", "-1", "--format=%s") == "two files");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Manage_branches_lists_the_branches_switches_to_one_and_deletes_another()
    {
        var (window, vm, folder, _) = await OpenPushedWorkspaceAsync();
        // Together with the branch the workspace was created on, these make the three branches the
        // picker first lists.
        Git(folder, "branch", "feature/a");
        Git(folder, "branch", "feature/b");

        ((ICommand)vm.ManageBranchesCommand).Execute(null);
        var branches = await DialogShown(window, w => w is ManageBranchesWindow);
        ListBox Picker() => Find<ListBox>(Find<BranchListPicker>(branches));
        await TestApp.Until(() => Picker().ItemCount == 3);
        // The filter applies 200 ms after it is typed and clears the selection; it has applied once main is gone.
        Find<TextBox>(Find<BranchListPicker>(branches)).Text = "feature/";
        await TestApp.Until(() => Picker().ItemCount == 2);

        Picker().SelectedItem = Picker().Items.Cast<BranchItemModel>().Single(b => b.BranchName == "feature/a");
        Click(Button(branches, "Switch"));
        // The switch ends in a reload that clears the selection; it has ended once the list shows feature/a current.
        await TestApp.Until(() => Git(folder, "branch", "--show-current") == "feature/a"
            && Picker().Items.Cast<BranchItemModel>().Single(b => b.BranchName == "feature/a").IsCurrent);

        // Moves to the tab at index 2, whose Delete button is used below; the layout is updated so
        // its content is realized.
        Find<TabControl>(branches).SelectedIndex = 2;
        branches.UpdateLayout();
        await TestApp.Until(() => Button(branches, "Delete").IsEffectivelyVisible);
        Picker().SelectedItem = Picker().Items.Cast<BranchItemModel>().Single(b => b.BranchName == "feature/b");
        Click(Button(branches, "Delete"));
        var confirm = await DialogShown(window, w => w is ConfirmationDialog);
        Click(confirm.FindControl<Button>("ConfirmButton")!);
        // Once git no longer lists feature/b, the picker, still filtered on 'feature/', must show
        // only feature/a.
        await TestApp.Until(() => Git(folder, "branch", "--list", "feature/b") == string.Empty);
        await TestApp.Until(() => Picker().ItemCount == 1);
        // The session model's branch list, which a component tab's branch menu reads, follows the new and the deleted branch.
        var model = TestApp.Services.GetRequiredService<IVersionControlSessionService>().VersionControlSessionModel;
        // A read that throws InvalidOperationException, as enumerating a list while it changes
        // does, counts as empty so the poll tries again.
        string[] Local() { try { return model.VersionControlSessionLocalBranches.Select(b => b.BranchName).ToArray(); } catch (InvalidOperationException) { return []; } }
        await TestApp.Until(() => Local().Contains("feature/a") && !Local().Contains("feature/b"));
        branches.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Stash_window_stashes_the_changes_under_the_typed_comment_and_applies_them_back()
    {
        var (window, vm, folder, _) = await OpenPushedWorkspaceAsync();
        File.WriteAllText(Path.Combine(folder, "a.sql"), "select 2;");

        ((ICommand)vm.ShowGitStashCommand).Execute(null);
        var stashes = await DialogShown(window, w => w is VersionControlGitStashWindow);
        await TestApp.Until(() => Button(stashes, "Stash").IsEffectivelyEnabled && Button(stashes, "Stash").Command!.CanExecute(null));
        Find<TextBox>(stashes).Text = "half done";
        Click(Button(stashes, "Stash"));
        (await DialogShown(window, w => w.Title == "Stash Created")).Close();
        // Stashing must record the typed comment in git's stash list and put a.sql back to its
        // committed text.
        await TestApp.Until(() => Git(folder, "stash", "list").EndsWith(": half done") && File.ReadAllText(Path.Combine(folder, "a.sql")) == "select 1;");

        var grid = Find<DataGrid>(stashes);
        // Waits until the reloaded grid shows exactly the one stash before selecting it.
        await TestApp.Until(() => grid.ItemsSource!.Cast<object>().Count() == 1);
        grid.SelectedIndex = 0;
        Click(Button(stashes, "Apply"));
        var confirm = await DialogShown(window, w => w.Title == "Apply Stash");
        // Apply first asks in a dialog titled Apply Stash, and that dialog's own Apply button
        // confirms.
        Click(Button(confirm, "Apply"));
        (await DialogShown(window, w => w.Title == "Stash Applied")).Close();
        Assert.Equal("select 2;", File.ReadAllText(Path.Combine(folder, "a.sql")));
        stashes.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task History_diff_shows_what_the_selected_version_changed()
    {
        var (window, _, folder, _) = await OpenPushedWorkspaceAsync();
        File.WriteAllText(Path.Combine(folder, "a.sql"), "select 2;");
        Git(folder, "commit", "-qam", "second");
        var history = TestApp.Services.GetRequiredService<IViewModelFactory>().CreateVersionControlHistoryViewModel("a.sql");
        // A row as the session's GetHistory gives it for the second commit; added here so the test does not depend on the Git library's log parsing.
        history.HistoryItems.Add(new VcsItem("a.sql", VersionControlChangeKind.Modified) { CommitId = Git(folder, "rev-parse", "HEAD") });
        var historyWindow = new VersionControlHistoryView { DataContext = history };
        // ShowDialog's task completes only when the window closes, so it is discarded and the test
        // goes on driving the open window.
        _ = historyWindow.ShowDialog(window);
        historyWindow.UpdateLayout();

        Find<DataGrid>(historyWindow).SelectedIndex = 0;
        Click(Button(historyWindow, "Diff"));
        var diff = await DialogShown(window, w => w is VersionControlDiffWindow);
        var text = Find<TextEditor>(diff).Text;
        // The second commit changed select 1; to select 2;, which the diff shows as a removed line
        // and an added line.
        Assert.Contains("-select 1;", text);
        Assert.Contains("+select 2;", text);
        diff.Close();
        historyWindow.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Setup_window_hands_the_typed_tfvc_connection_to_its_create_workspace_command()
    {
        var folder = Directory.CreateTempSubdirectory("eldetia-setup-").FullName;
        var setup = TestApp.Services.GetRequiredService<IViewModelFactory>().CreateViewModel<VersionControlSetupViewModel>(folder);
        var setupWindow = new VersionControlSetupWindow { DataContext = setup };
        setupWindow.Show();

        // Subscribe starts the command, which brings up the TFVC form with its Create Workspace
        // button.
        setup.CreateTfvcCommand.Execute().Subscribe();
        await TestApp.Until(() => Button(setupWindow, "Create Workspace").IsEffectivelyVisible);
        TextBox Field(string watermark) => Find<TextBox>(setupWindow, t => t.Watermark == watermark);
        Field("DefaultCollection").Text = "DefaultCollection";
        Field("Personal Access Token").Text = "PAT";
        Field("$/ProjectName").Text = "$/Proj";
        // Text typed into the boxes, found by their watermarks, must reach these view model
        // properties through the bindings.
        Assert.Equal(("DefaultCollection", "PAT", "$/Proj"), (setup.TfsCollectionName, setup.TfsPersonalAccessToken, setup.SelectedTfsServerPath));
        // Not run here: TfsWorkspaceTests runs the submit, and TFVC helper runs are serialized across the whole test run.
        var create = Button(setupWindow, "Create Workspace");
        Assert.Same(setup.SubmitTfvcCommand, create.Command);
        Assert.True(create.IsEffectivelyEnabled && create.Command!.CanExecute(null));
        setupWindow.Close();
    }

    [AvaloniaFact]
    public async Task Status_bar_shows_the_branch_when_a_file_changes_during_its_first_lookup()
    {
        var (window, _, folder, _) = await OpenPushedWorkspaceAsync();
        // A status bar view model created on its own, so the event below arrives while it is still
        // making its first branch lookup.
        var statusBar = TestApp.Services.GetRequiredService<IViewModelFactory>().CreateViewModel<StatusBarViewModel>();
        statusBar.Handle(new WorkspaceFileChangedEvent(new HashSet<string> { Path.Combine(folder, "a.sql") }));

        // Even so, the branch name must end up equal to git's current branch.
        await TestApp.Until(() => statusBar.CurrentBranchName == Git(folder, "branch", "--show-current"));
        statusBar.Dispose();
        window.Close();
    }
}
