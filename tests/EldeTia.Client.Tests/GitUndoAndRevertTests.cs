/*
 * Covers two ways of discarding work in a Git workspace: Undo in Outgoing Changes on a file git
 * does not track, and Revert Changes from a component tab on an edited, committed component. Both
 * tests open a fresh Git workspace and make the commits with the shared git helper. They then use
 * the client's own commands and wait until the file on disk and the view agree.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using EldeTia.Client.Views;

namespace EldeTia.Client.Tests;

// Outgoing Changes > Undo on an untracked file, and a component's Revert Changes in a Git workspace.
public class GitUndoAndRevertTests
{
    /// <summary>
    /// Passes a committer identity with -c on every command, so commits succeed without any
    /// identity in the repository's config.
    /// </summary>
    private static void Git(string folder, params string[] args) =>
        GitScreensTests.Git(folder, ["-c", "user.name=T", "-c", "user.email=t@example.com", .. args]);

    /// <summary>
    /// Depth-first search through owned windows, so dialogs owned by other dialogs are found too;
    /// returns null when nothing matches.
    /// </summary>
    private static Window? Dialog(Window owner, Func<Window, bool> match) =>
        owner.OwnedWindows.FirstOrDefault(match) ?? owner.OwnedWindows.Select(w => Dialog(w, match)).FirstOrDefault(w => w != null);

    [AvaloniaFact]
    public async Task Undo_in_outgoing_changes_deletes_an_untracked_file_and_its_row()
    {
        var (window, vm, folder) = await TestApp.OpenMainWindowAsync(git: true);
        File.WriteAllText(Path.Combine(folder, "a.sql"), "select 1;");
        Git(folder, "add", "-A");
        Git(folder, "commit", "-qm", "initial");
        // b.sql is never added, so it is the only unstaged row and is untracked.
        File.WriteAllText(Path.Combine(folder, "b.sql"), "select 2;");

        ((ICommand)vm.ShowGitOutgoingCommand).Execute(null);
        await TestApp.Until(() => window.GetVisualDescendants().OfType<VersionControlGitOutgoingView>().Any());
        var view = window.GetVisualDescendants().OfType<VersionControlGitOutgoingView>().First();
        var list = view.FindControl<ListBox>("UnstagedListBox")!;
        await TestApp.Until(() => list.ItemCount == 1);
        list.SelectedIndex = 0;

        // The Undo button is found by its text among visible buttons; the test waits until its
        // command can run with the row selected.
        var undo = view.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Undo") && b.IsEffectivelyVisible);
        await TestApp.Until(() => undo.Command!.CanExecute(null));
        undo.Command!.Execute(null);

        // Undo on an untracked file must delete it from disk, and its row must leave the list.
        await TestApp.Until(() => !File.Exists(Path.Combine(folder, "b.sql")) && list.ItemCount == 0);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Revert_changes_on_a_modified_component_restores_the_committed_text_and_shows_it_clean()
    {
        // Builds the workspace before it is used: a reference template and
        // components/Reference/DE.sql, which is committed and then edited so the component starts
        // out modified.
        var (window, vm, folder) = await TestApp.OpenMainWindowAsync(git: true, prepare: folder =>
        {
            TestApp.WriteReferenceTemplate(folder);
            var components = Directory.CreateDirectory(Path.Combine(folder, "components", "Reference")).FullName;
            File.WriteAllText(Path.Combine(components, "DE.sql"), "select 1");
            Git(folder, "add", "-A");
            Git(folder, "commit", "-qm", "components");
            File.AppendAllText(Path.Combine(components, "DE.sql"), " -- edited");
        });
        WindowHelper.Instance.ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { MainWindow = window };
        var file = Path.Combine(folder, "components", "Reference", "DE.sql");

        // Runs the single data component's command, which opens its tab.
        Assert.Single(vm.DataComponents).Command!.Execute(null);
        var tab = vm.ViewModels.OfType<ComponentViewModel>().Single();
        // Collects every TextBlock text inside the component views; the status badges are among
        // them.
        string[] Badges() => window.GetVisualDescendants().OfType<ComponentView>().SelectMany(v => v.GetVisualDescendants())
            .OfType<TextBlock>().Select(t => t.Text ?? "").ToArray();
        await TestApp.Until(() => { window.UpdateLayout(); return Badges().Contains("MODIFIED"); });
        // Selects the DE.sql row by its index in the grid's items, since Revert Changes works on
        // the selection.
        tab.ComponentSource.RowSelection!.Select(tab.ComponentSource.Items.ToList().FindIndex(p => p.ProxiedObject.FileName == "DE.sql"));
        Assert.True(await tab.RevertChangesCommand.CanExecute.FirstAsync());

        // Subscribed rather than awaited, since the command waits for the confirmation dialog that
        // is clicked below.
        tab.RevertChangesCommand.Execute().Subscribe();
        await TestApp.Until(() => Dialog(window, w => w is ConfirmationDialog) != null);
        var confirm = (ConfirmationDialog)Dialog(window, w => w is ConfirmationDialog)!;
        // Waits for the dialog to finish loading before its confirm button is clicked.
        await TestApp.Until(() => confirm.IsLoaded);
        confirm.FindControl<Button>("ConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestApp.Until(() => Dialog(window, w => w.Title == "Revert Complete") != null);
        Dialog(window, w => w.Title == "Revert Complete")!.Close();

        Assert.Equal("select 1", File.ReadAllText(file));
        // The layout is updated on each poll so the badge redrawn after the revert appears among
        // the texts.
        await TestApp.Until(() => { window.UpdateLayout(); return Badges().Contains("CLEAN") && !Badges().Contains("MODIFIED"); });
        window.Close();
    }
}
