/*
 * Opens the database connection dialog, the run-script mode dialog, the progress window and the
 * log viewer in the headless app and works them through their controls or view models. Each test
 * first opens the main window through TestApp; the connection tests then hand TestApp.Services to
 * ServiceLocator, and the run-script and progress tests hand the main window to WindowHelper as
 * the lifetime's MainWindow, so their windows are found among its owned windows. The connection
 * tests expect the failure title instead of an exception, and each test closes its windows at the
 * end.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using EldeTia.Client.Views;
using EldeTia.Common;
using EldeTia.Foundation.Database;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Tests;

/// <summary>
/// The SQL Server connection form, the run-script dialog, the progress dialog and the log viewer, filled in and read through their views.
/// </summary>
public class ConnectionAndDialogViewsTests
{
    [AvaloniaFact]
    public async Task Sql_server_form_takes_server_database_and_sql_login_and_reports_the_failed_connection()
    {
        await TestApp.OpenMainWindowAsync();
        // Points the locator at the test services before the connection view model is built.
        ServiceLocator.Instance.ServiceProvider = TestApp.Services;
        // As Database > Manage Connections > Add makes it.
        var dialog = new DatabaseConnectionViewModel(TestApp.Services.GetRequiredService<IDatabaseService>(), null)
        {
            ShowDisconnect = false,
            SelectedVendor = DatabaseVendor.Microsoft
        };
        var window = new DatabaseConnectionView { ViewModel = dialog };
        window.Show();
        // Forces layout so the vendor form is in the visual tree before it is searched.
        window.UpdateLayout();
        var form = window.GetVisualDescendants().OfType<MicrosoftConnectionView>().Single();
        // The last ComboBox in the form is the authentication choice, listing Password then
        // Windows.
        var authentication = form.GetLogicalDescendants().OfType<ComboBox>().Last();
        Assert.Equal(new object[] { Authentication.Password, Authentication.Windows }, authentication.Items.Cast<object>());

        authentication.SelectedItem = Authentication.Password;
        var boxes = form.GetLogicalDescendants().OfType<TextBox>().ToList();
        // Zip pairs the text boxes with the five values in logical-tree order and stops at the
        // shorter sequence.
        foreach (var (box, text) in boxes.Zip(new[] { "Made Up", "nohost.invalid", "Sales", "deploy", "secret" }))
            box.Text = text;
        // The connection attempt fails, and the command reports it through MessageTitle instead of
        // throwing.
        await dialog.TestCommand.Execute();

        Assert.Equal("Database Connection Failed", dialog.MessageTitle);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Oracle_form_with_a_semicolon_in_the_password_reaches_the_server_and_reports_the_failed_connection()
    {
        await TestApp.OpenMainWindowAsync();
        ServiceLocator.Instance.ServiceProvider = TestApp.Services;
        var dialog = new DatabaseConnectionViewModel(TestApp.Services.GetRequiredService<IDatabaseService>(), null)
        {
            ShowDisconnect = false,
            SelectedVendor = DatabaseVendor.Oracle
        };
        var window = new DatabaseConnectionView { ViewModel = dialog };
        window.Show();
        window.UpdateLayout();
        // The Oracle form is filled through its view model, taken from the view's DataContext.
        var form = (OracleConnectionViewModel)window.GetVisualDescendants().OfType<OracleConnectionView>().Single().DataContext!;
        form.ConnectionName = "Made Up";
        form.Hostname = "127.0.0.1";
        form.Port = "1";
        form.ServiceName = "XEPDB1";
        form.Username = "deploy";
        // The password holds a semicolon and an equals sign, which separate connection-string
        // parts; the expected outcome is still the plain failed-connection title.
        form.Password = "se;cret=1";
        await dialog.TestCommand.Execute();

        Assert.Equal("Database Connection Failed", dialog.MessageTitle);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Run_script_dialog_lists_the_commit_modes_and_returns_the_chosen_one()
    {
        var (main, _, _) = await TestApp.OpenMainWindowAsync();
        WindowHelper.Instance.ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { MainWindow = main };
        var dialog = new RunScriptModeViewModel();
        // Not awaited yet: the dialog stays open until RunCommand finishes it.
        var shown = TestApp.Services.GetRequiredService<IVisualizerService>().ShowDialog(dialog);
        // Runs queued UI jobs so the dialog window exists before it is searched.
        Dispatcher.UIThread.RunJobs();
        var modes = main.OwnedWindows.OfType<RunScriptModeView>().Single().GetLogicalDescendants().OfType<ComboBox>().Single();
        Assert.Equal(new object[] { CommitMode.Auto, CommitMode.Manual }, modes.Items.Cast<object>());

        modes.SelectedItem = CommitMode.Manual;
        // Running the command closes the dialog, which lets the pending ShowDialog task complete.
        await dialog.RunCommand.Execute();
        await shown;

        Assert.Equal((DialogResult.OK, CommitMode.Manual), (dialog.DialogResult, dialog.SelectedCommitMode));
        main.Close();
    }

    [AvaloniaFact]
    public async Task Progress_dialog_shows_the_status_of_a_running_operation()
    {
        var (main, _, _) = await TestApp.OpenMainWindowAsync();
        WindowHelper.Instance.ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { MainWindow = main };
        string? shown = null;
        // The work delegate runs while the progress window is open and reads its status text from
        // there.
        await ProgressDialogHelper.RunWithProgressAsync(TestApp.Services.GetRequiredService<IVisualizerService>(), "Extracting", "Reading tables",
            async _ =>
            {
                // The pause gives the progress window time to open before it is looked up.
                await Task.Delay(800);
                // The control is read through Dispatcher.UIThread.InvokeAsync, as the delegate may
                // run off the UI thread.
                shown = await Dispatcher.UIThread.InvokeAsync(() => main.OwnedWindows.OfType<ProgressWindow>().Single().FindControl<TextBlock>("StatusText")!.Text);
            });

        Assert.Equal("Reading tables", shown);
        main.Close();
    }

    [AvaloniaFact]
    public async Task View_logs_shows_the_log_file_text()
    {
        var (main, vm, _) = await TestApp.OpenMainWindowAsync();
        LogViewerWindow? viewer = null;
        // The command, not the test, opens the viewer, so a class handler captures it when it
        // opens.
        Window.WindowOpenedEvent.AddClassHandler(typeof(LogViewerWindow), (s, _) => viewer = (LogViewerWindow)s!);
        ((System.Windows.Input.ICommand)vm.ViewLogsCommand).Execute(null);
        TextEditor? editor = null;
        // Polls up to 40 times at 50 ms, about two seconds, running UI jobs each time, until the
        // editor holds text.
        for (var i = 0; i < 40 && string.IsNullOrEmpty(editor?.Document?.Text); i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
            editor = viewer?.GetLogicalDescendants().OfType<TextEditor>().Single();
        }

        // The editor text must contain an [INF] entry from the log file.
        Assert.Contains("[INF]", editor!.Document.Text);
        viewer!.Close();
        main.Close();
    }
}
