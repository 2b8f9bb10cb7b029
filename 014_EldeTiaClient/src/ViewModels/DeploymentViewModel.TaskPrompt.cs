/*
 * Asks the user for a task ID in a modal window that is built entirely in code, and returns the
 * trimmed ID, or null when there is no main window or the window is closed without exporting. The
 * ID box is prefilled from the active task service. Find looks up the task's description through
 * the current activity session. Export is enabled only after a lookup for the text currently in
 * the box returns a non-blank description. Any edit to the ID disables Export again, so the
 * returned ID is always one whose description was shown.
 */
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using EldeTia.Client.Contracts.Interfaces;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services;
using EldeTia.Client.ViewModels;
using EldeTia.Client.ViewModels.Interfaces;
using EldeTia.Client.Views;
using EldeTia.Common.Exceptions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Models;
using EldeTia.Foundation.Deployment;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Repository.Interfaces;
using EldeTia.VersionControl;
using DiffPlex.DiffBuilder.Model;
using DiffPlex.DiffBuilder;
using DiffPlex;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Avalonia.ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using static EldeTia.Client.Utils.WindowHelper;

namespace EldeTia.Client.ViewModels;

public partial class DeploymentViewModel : TabControlViewModelBase, ISelectionProvider
{
    /// <summary>
    /// Shows a dialog asking for the task ID to export to, with a lookup of the task's description.
    /// </summary>
    /// <param name="taskTrackingLabel">Display name of the task tracking system</param>
    /// <returns>The entered task ID, or null when the dialog was cancelled</returns>
    private async Task<string?> PromptForTaskIdAsync(string taskTrackingLabel)
    {
        // ShowDialog and CenterOwner both need an owner window, so without the main window no
        // dialog is shown and the caller gets null.
        var owner = Instance.MainWindow;
        if (owner == null)
        {
            return null;
        }

        var inputWindow = new Window
        {
            Title = $"Export to {taskTrackingLabel}",
            Width = 480,
            MinWidth = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Icon = owner.Icon
        };

        // Only the Export handler sets this, so closing through Cancel or the title bar leaves it
        // null.
        string? result = null;

        var idLabel = new TextBlock
        {
            Text = $"{taskTrackingLabel} ID:",
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 4)
        };

        // A non-empty prefilled ID starts a lookup automatically once the window opens; see the
        // Opened handler below.
        var taskIdBox = new TextBox
        {
            Watermark = "e.g. 12345",
            FontSize = 13,
            Text = _activeTaskService.CurrentTaskId ?? string.Empty
        };

        var findButton = new Button
        {
            Content = "Find",
            Width = 60,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Stretch
        };

        var idRow = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*, Auto") };
        idRow.Children.Add(taskIdBox);
        idRow.Children.Add(findButton);
        Grid.SetColumn(taskIdBox, 0);
        Grid.SetColumn(findButton, 1);

        var descriptionLabel = new TextBlock
        {
            Text = "Description:",
            FontSize = 12,
            Opacity = 0.7,
            Margin = new Thickness(0, 8, 0, 4)
        };

        var descriptionBox = new TextBox
        {
            IsReadOnly = true,
            FontSize = 12,
            Watermark = "Enter an ID and click Find to verify...",
            TextWrapping = TextWrapping.Wrap,
            Height = 48,
            AcceptsReturn = false
        };

        var exportButton = new Button
        {
            Content = "Export",
            Width = 80,
            IsEnabled = false,
            Margin = new Thickness(0, 0, 8, 0)
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            Width = 80
        };

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonPanel.Children.Add(exportButton);
        buttonPanel.Children.Add(cancelButton);

        // Clearing the description and disabling Export on every edit means Export can only be
        // enabled for the exact ID that was just looked up.
        taskIdBox.TextChanged += (_, _) =>
        {
            descriptionBox.Text = null;
            exportButton.IsEnabled = false;
        };

        findButton.Click += async (_, _) =>
        {
            // An ID that is empty or only whitespace does nothing, and the description box keeps
            // its current text.
            var taskId = taskIdBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(taskId))
            {
                return;
            }

            var session = _activityService.ActivitySession;
            if (session == null)
            {
                return;
            }

            // Find is disabled during the lookup, so the Enter handler cannot start a second
            // lookup at the same time. The finally block turns it back on, including after the
            // early return for a stale result.
            findButton.IsEnabled = false;
            descriptionBox.Text = "Looking up...";
            try
            {
                var description = await session.GetTaskDescription(taskId, true);
                // The ID was edited while the lookup ran, so this result no longer applies.
                if (taskIdBox.Text?.Trim() != taskId)
                {
                    return;
                }
                // A blank or whitespace description shows a placeholder and leaves Export
                // disabled, so a task without a description cannot be exported.
                descriptionBox.Text = string.IsNullOrWhiteSpace(description) ? "(no description found)" : description;
                exportButton.IsEnabled = !string.IsNullOrWhiteSpace(description);
            }
            catch (Exception ex)
            {
                // The failure is shown to the user in place of the description and not rethrown,
                // so the dialog stays open for another attempt.
                descriptionBox.Text = "Error: " + ex.Message;
                exportButton.IsEnabled = false;
            }
            finally
            {
                findButton.IsEnabled = true;
            }
        };

        taskIdBox.KeyDown += (_, e) =>
        {
            // Enter acts as Find only while no lookup is running.
            if (e.Key == Key.Enter && findButton.IsEnabled)
            {
                findButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        };

        exportButton.Click += (_, _) =>
        {
            // The text is re-read and trimmed here. Because any edit disables Export, this equals
            // the ID that was last looked up.
            result = taskIdBox.Text?.Trim();
            inputWindow.Close();
        };

        cancelButton.Click += (_, _) => inputWindow.Close();

        var content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 0
        };
        content.Children.Add(idLabel);
        content.Children.Add(idRow);
        content.Children.Add(descriptionLabel);
        content.Children.Add(descriptionBox);
        // An empty fixed-height border acts as a spacer, because the panel's Spacing is zero.
        content.Children.Add(new Border { Height = 12 });
        content.Children.Add(buttonPanel);

        inputWindow.Content = content;

        if (!string.IsNullOrWhiteSpace(taskIdBox.Text))
        {
            // The lookup is raised after the window has opened, so "Looking up..." and the result
            // appear in the visible dialog.
            inputWindow.Opened += (_, _) => findButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        // The method stays suspended here until the window closes, then returns whatever Export
        // stored.
        await inputWindow.ShowDialog(owner);
        return result;
    }
}
