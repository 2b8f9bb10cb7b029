/*
 * Opens each screen reachable from the main window in a headless run and checks that it shows,
 * either as a window or control of the named type or as a text block containing the given message.
 * The commands run one at a time. A class handler on Window.WindowOpenedEvent collects the windows
 * each command opens, and Shows searches those windows and the main window's visual tree. The
 * opened windows are closed before the next command. Screens not seen after polling are collected
 * into missing, so a single assertion reports every absent screen at once.
 */
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Repository.Model;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using EldeTia.Client.Views;

namespace EldeTia.Client.Tests;

public class ScreensTests
{
    [AvaloniaFact]
    public async Task Each_screen_opens_from_the_main_window_and_the_licence_gate_refuses_deployment()
    {
        var (window, vm, folder) = await TestApp.OpenMainWindowAsync(git: true);
        // Gives WindowHelper a desktop lifetime whose MainWindow is the window under test, before
        // any command runs.
        WindowHelper.Instance.ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { MainWindow = window };
        var opened = new List<Window>();
        // The class handler fires for every Window opened from now on, dialogs included; the list
        // is cleared before each command so that it holds only that command's windows.
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => opened.Add((Window)s!));

        var sqlFile = Path.Combine(folder, "script.sql");
        File.WriteAllText(sqlFile, "select 1");
        // Builds a command that publishes OpenSqlEditorEvent on the current thread, for a
        // component and the script file written just above.
        var openSql = ReactiveCommand.Create(() => TestApp.Services.GetRequiredService<IEventAggregatorService>()
            .PublishOnCurrentThread(new OpenSqlEditorEvent(new DynamicProxy<SqlComponent>(new SqlComponent("Tables", "T1")), sqlFile)));
        // Each entry pairs a command with either a view type name or a message text; Shows accepts
        // a match of either kind, so the last entry checks a refusal text rather than a screen.
        var screens = new (ICommand Command, string View)[]
        {
            (openSql, nameof(SqlEditorView)),
            (vm.ShowBasketCommand, nameof(ComponentView)),
            (vm.StatusBarViewModel!.OpenTemplateManagerCommand, nameof(TemplatesManagerWindow)),
            (vm.ShowTemplateSummaryCommand, nameof(TemplateSummaryView)),
            (vm.NewDataTemplateCommand, nameof(TemplateEditorView)),
            (vm.ShowPreferencesCommand, nameof(PreferencesWindow)),
            (vm.ShowWorkspaceSettingsCommand, nameof(WorkspaceSettingsWindow)),
            (vm.ManageConnectionsCommand, nameof(ManageConnectionsWindow)),
            (vm.OpenPackageManagerCommand, nameof(PackageManagerView)),
            (vm.DeploymentHistoryCommand, nameof(DeploymentHistoryView)),
            (vm.ShowGitOutgoingCommand, nameof(VersionControlGitOutgoingView)),
            (vm.ShowGitIncomingCommand, nameof(VersionControlGitIncomingView)),
            (vm.ShowGitStashCommand, nameof(VersionControlGitStashWindow)),
            (vm.ManageBranchesCommand, nameof(ManageBranchesWindow)),
            (vm.TaskTrackingConnectCommand, nameof(ActivityConnectionWindow)),
            (vm.ShowLicenseKeyCommand, nameof(LicenseKeyWindow)),
            (vm.ShowAboutCommand, nameof(AboutWindow)),
            (vm.ViewLogsCommand, nameof(LogViewerWindow)),
            // Without a licence the deployment screen is refused with a message.
            (vm.CreateDeploymentCommand, "Deployment is not available without a valid license"),
        };
        var missing = new List<string>();
        foreach (var (command, view) in screens)
        {
            opened.Clear();
            command.Execute(null);
            // Polls up to 20 times, 50 ms apart (about one second), running dispatcher jobs and
            // layout so that screens opened asynchronously, and their bound text, can be found.
            for (var i = 0; i < 20 && !Shows(window, opened, view); i++)
            {
                await Task.Delay(50);
                Dispatcher.UIThread.RunJobs();
                window.UpdateLayout();
            }
            if (!Shows(window, opened, view))
            {
                missing.Add(view);
            }
            // Closing this command's windows and running the queued jobs keeps them from matching
            // the next entry.
            opened.ForEach(w => w.Close());
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Empty(missing);
        // Besides the message, the refused deployment must not have added a DeploymentViewModel to
        // the main view model's list.
        Assert.DoesNotContain(vm.ViewModels, t => t is EldeTia.Client.ViewModels.DeploymentViewModel);
        window.Close();
    }

    /// <summary>
    /// Searches each opened window and then the main window, each with its visual descendants. A
    /// control matches when its runtime type name equals view, or when it is a TextBlock whose text
    /// contains view.
    /// </summary>
    private static bool Shows(Window main, List<Window> opened, string view) =>
        opened.Concat(new[] { main }).SelectMany(w => w.GetVisualDescendants().Prepend(w))
            .Any(c => c.GetType().Name == view || (c is TextBlock text && text.Text?.Contains(view) == true));
}
