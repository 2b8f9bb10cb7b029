/*
 * Routes pointer presses on the window's three choices to the matching view-model commands, and
 * does nothing while no view model is attached.
 */
using System;

using Avalonia.Input;

using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class VersionControlSetupWindow : BaseWindow<VersionControlSetupViewModel>
{
    public VersionControlSetupWindow()
    {
        InitializeComponent();
    }

    private void OnInitGitPressed(object? sender, PointerPressedEventArgs e)
    {
        // Execute only returns an observable, and the command runs once it is subscribed. The
        // parameterless Subscribe comes from the System import.
        ViewModel?.InitGitCommand.Execute().Subscribe();
    }

    private void OnCreateTfvcPressed(object? sender, PointerPressedEventArgs e)
    {
        ViewModel?.CreateTfvcCommand.Execute().Subscribe();
    }

    private void OnSkipPressed(object? sender, PointerPressedEventArgs e)
    {
        ViewModel?.SkipCommand.Execute().Subscribe();
    }
}
