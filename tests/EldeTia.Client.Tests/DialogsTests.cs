/*
 * Drives the main window's dialogs and tabs in the headless Avalonia app. Each test opens a fresh
 * main window through TestApp and starts a command on the main view model or a service. It then
 * waits for the owned window or tab that the command produces and acts on that window's view
 * model. Commands that show a dialog are started without being awaited, and their tasks are
 * awaited only once the dialog has been closed.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.ViewModels;
using EldeTia.Client.Views;
using EldeTia.LicenseManager;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Tests;

/// <summary>
/// Dialogs opened from the main window through the client's own commands and services.
/// </summary>
public class DialogsTests
{
    /// <summary>
    /// Registers the new window as MainWindow of the lifetime held by WindowHelper, so client code
    /// that reads that lifetime sees this window as the main one.
    /// </summary>
    private static async Task<(MainWindow Window, MainViewModel ViewModel, string Folder)> OpenAsync()
    {
        var opened = await TestApp.OpenMainWindowAsync();
        WindowHelper.Instance.ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { MainWindow = opened.Window };
        return opened;
    }

    /// <summary>
    /// Polls up to 100 times, 20 ms apart (about 2 s), and runs queued dispatcher jobs each time so
    /// the command's dialog can be created and shown. Single then throws if owner owns no window of
    /// type T, or more than one.
    /// </summary>
    private static async Task<T> DialogOf<T>(Window owner) where T : Window
    {
        for (var i = 0; i < 100 && !owner.OwnedWindows.OfType<T>().Any(); i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        return owner.OwnedWindows.OfType<T>().Single();
    }

    [AvaloniaFact]
    public async Task Licence_dialog_shows_the_licence_loaded_and_closes_through_its_view_model()
    {
        var (window, vm, _) = await OpenAsync();
        // Started without awaiting; its task is awaited only after the dialog has been closed
        // through its view model.
        var shown = vm.ShowLicenseKeyCommand.Execute().ToTask();
        var dialog = await DialogOf<LicenseKeyWindow>(window);
        var licence = dialog.ViewModel!;

        Assert.Equal(LicenseStatus.Invalid, licence.LicenseStatus);
        Assert.False(string.IsNullOrWhiteSpace(licence.LicenseServerUrl));
        await licence.Close();
        Assert.False(dialog.IsVisible);
        await shown;
        window.Close();
    }

    [AvaloniaFact]
    public async Task Templates_manager_lists_the_templates_and_New_opens_a_copy_of_the_selected_one()
    {
        var (window, vm, folder) = await OpenAsync();
        // Written before the manager opens so that it is listed; Assert.Single below fails if the
        // folder yields any other template.
        File.WriteAllText(Path.Combine(folder, "templates", "Customers.xml"), "<DataComponent Name=\"Customers\" Category=\"Sales\" />");
        var shown = vm.StatusBarViewModel!.OpenTemplateManagerCommand.Execute().ToTask();
        var manager = (await DialogOf<TemplatesManagerWindow>(window)).ViewModel!;

        manager.SelectedTemplate = Assert.Single(manager.Templates);
        manager.TemplateName = "CustomersCopy";
        // Basing the new template on the selected one makes New copy Customers.xml unchanged to
        // CustomersCopy.xml, Name attribute included, as the assertions below check.
        manager.SelectedBaseTemplate = "Selected Template";
        await manager.NewCommand.Execute();
        await shown;

        var copy = Path.Combine(folder, "templates", "CustomersCopy.xml");
        Assert.Equal("<DataComponent Name=\"Customers\" Category=\"Sales\" />", File.ReadAllText(copy));
        await TestApp.Until(() => vm.SelectedViewModel is TemplateEditorViewModel);
        var editor = (TemplateEditorViewModel)vm.SelectedViewModel!;
        Assert.Equal(copy, editor.Location);
        Assert.NotEmpty(editor.XsdElementInformationList);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Template_editor_shown_again_after_another_tab_opens_one_completion_list_per_keystroke()
    {
        var (window, vm, _) = await OpenAsync();
        await vm.NewDataTemplateCommand.Execute();
        var editor = vm.SelectedViewModel!;
        // Switching to the summary removes the editor's view from the window, and selecting the
        // editor again shows it a second time, the case this test covers.
        await vm.ShowTemplateSummaryCommand.Execute();
        await TestApp.Until(() => !window.GetVisualDescendants().OfType<TemplateEditorView>().Any());
        vm.SelectedViewModel = editor;
        await TestApp.Until(() => window.GetVisualDescendants().OfType<TemplateEditorView>().Any());
        var opened = 0;
        // Counts each CompletionWindow whose popup opens. Disposing the subscription when the test
        // ends stops the class handler from counting in later tests.
        using var watch = Popup.IsOpenProperty.Changed.AddClassHandler<CompletionWindow>((_, e) => opened += e.NewValue is true ? 1 : 0);

        var textArea = window.GetVisualDescendants().OfType<TextEditor>().Single().TextArea;
        textArea.Focus();
        // With the caret at the end of the text, the typed '<' must open exactly one completion
        // list.
        textArea.Caret.Offset = textArea.Document.TextLength;
        window.KeyTextInput("<");
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(1, opened);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_component_file_named_in_mixed_case_is_listed_under_its_own_name()
    {
        var (window, _, folder) = await OpenAsync();
        Directory.CreateDirectory(Path.Combine(folder, "components", "Code"));
        File.WriteAllText(Path.Combine(folder, "components", "Code", "usp_GetCustomer.sql"), "create procedure usp_GetCustomer as select 1");
        var code = TestApp.Services.GetRequiredService<IViewModelFactory>().CreateViewModel<ComponentViewModel>("Code", "Code");
        // Set before Initialize so that loading from the file system is allowed when the command
        // runs.
        code.CanLoadFromFileSystem = true;

        await code.Initialize();
        await code.LoadFromFileSystemCommand.Execute();
        // The grid's list is sorted on the task pool and bound on the UI thread.
        for (var i = 0; i < 100 && code.ComponentSource.Items.Count() == 0; i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.Equal("usp_GetCustomer.sql", Assert.Single(code.ComponentSource.Items).ProxiedObject.FileName);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_larger_font_size_in_preferences_enlarges_the_window_text()
    {
        var (window, _, _) = await OpenAsync();
        var preferences = TestApp.Services.GetRequiredService<IPreferencesService>();

        // Large must give a window font size of 15. Normal is restored before the assertion so
        // that a failing check does not leave the shared app enlarged.
        preferences.ApplyFontScale(FontScale.Large);
        var large = window.FontSize;
        preferences.ApplyFontScale(FontScale.Normal);

        Assert.Equal(15, large);
        window.Close();
    }
}
