/*
 * Shows a workspace chooser whose pointer presses run view-model commands to open, clone or create
 * a workspace. The window closes itself when the view model raises its close interaction. On
 * closing it saves the view model's selector toggle to startup settings.
 */
using System.Reactive.Disposables.Fluent;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using EldeTia.Client.Services;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using Avalonia.ReactiveUI;

namespace EldeTia.Client.Views;

public partial class WorkspaceSelectionWindow : ReactiveWindow<WorkspaceSelectionViewModel>
{
    public WorkspaceSelectionWindow()
    {
        this.InitializeComponent();

        // The handler lives only while the window is active and is removed on deactivation;
        // ViewModel must already be set here.
        this.WhenActivated(disposables =>
        {
            {
                this.ViewModel!.CloseInteraction.RegisterHandler(CloseWindow)
                    .DisposeWith(disposables);
            }
        });
    }

    private void CloseWindow(IInteractionContext<ViewModelBase, bool> obj)
    {
        // Answers the interaction with true before the window closes.
        obj.SetOutput(true);
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Runs on every close path, both the close button and the interaction.
        if (ViewModel is not null)
            StartupSettings.ShowWorkspaceSelector = ViewModel.SelectWorkspaceEnabled;
        base.OnClosing(e);
    }

    /// <summary>
    /// Execute() does nothing until subscribed, so Subscribe() is what runs the command.
    /// </summary>
    private void OnOpenExistingPressed(object? sender, PointerPressedEventArgs e) =>
        ViewModel?.OpenFolderDialogCommand.Execute().Subscribe();

    private void OnClonePressed(object? sender, PointerPressedEventArgs e) =>
        ViewModel?.CloneCommand.Execute().Subscribe();

    private void OnCreateNewPressed(object? sender, PointerPressedEventArgs e) =>
        ViewModel?.CreateNewWorkspaceCommand.Execute().Subscribe();

    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();
}
