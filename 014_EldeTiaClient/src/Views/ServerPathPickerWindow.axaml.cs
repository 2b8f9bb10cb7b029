using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;

namespace EldeTia.Client.Views;

/// <summary>
/// Modal dialog that lists .ds2 projects found on the EldeTia Server.
/// The user selects a project and receives its relative path.
/// </summary>
public partial class ServerPathPickerWindow : Window
{
    /// <summary>
    /// The relative path chosen by the user, or null if cancelled.
    /// </summary>
    public string? SelectedPath { get; private set; }

    public ServerPathPickerWindow()
    {
        // Must run before wiring SelectionChanged, since ProjectList and OkButton are only
        // assigned by InitializeComponent.
        InitializeComponent();

        // Disable OK until a selection is made
        ProjectList.SelectionChanged += (_, _) =>
            OkButton.IsEnabled = ProjectList.SelectedItem is not null;
    }

    /// <summary>
    /// Populate the list with project paths returned from the server.
    /// </summary>
    public void SetProjects(List<string> projects)
    {
        ProjectList.ItemsSource = projects;
        StatusText.Text = projects.Count > 0
            ? $"{projects.Count} project(s) found."
            : "No projects found on the server.";
    }

    /// <summary>
    /// Display an error or status message.
    /// </summary>
    public void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    private void OkButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The cast yields null if the bound item is not a string, so Close then returns null
        // exactly as Cancel does; callers cannot tell the two apart.
        SelectedPath = ProjectList.SelectedItem as string;
        Close(SelectedPath);
    }

    private void CancelButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Close(null) is also reached via Escape, because the Cancel button sets IsCancel.
        Close(null);
    }

    private void ProjectList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double-tap on empty list space leaves no selection, so it must not close the dialog.
        if (ProjectList.SelectedItem is not null)
        {
            SelectedPath = ProjectList.SelectedItem as string;
            Close(SelectedPath);
        }
    }
}
