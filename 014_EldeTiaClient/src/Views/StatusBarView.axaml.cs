/*
 * Code-behind for a status bar that shows an MCP server's state and sends clicks to view-model
 * commands. On each activation it finds the named icon and spinner, then subscribes to two
 * view-model properties, moving updates to the UI thread. The subscriptions are tied to the
 * activation's disposables, so they end when the view deactivates. The task handlers run a
 * command, then close the flyout on the task chip button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using AvaloniaEdit;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using Avalonia.ReactiveUI;
using System;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;

namespace EldeTia.Client.Views;

public partial class StatusBarView : ReactiveUserControl<StatusBarViewModel>
{
    // MCP status indicator brushes
    private static readonly IBrush RunningBrush = new SolidColorBrush(Colors.LawnGreen);
    /// <summary>
    /// Static, so every instance of the view shares these two brushes.
    /// </summary>
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Colors.Red);

    public StatusBarView()
    {
        InitializeComponent();  

        // Update MCP indicator when active state changes
        this.WhenActivated(disposables =>
        {
            // If either control is missing, or no view model is set when activation runs, this
            // activation makes no subscriptions.
            var mcpIcon = this.FindControl<PathIcon>("McpIcon");
            var mcpSpinner = this.FindControl<ActivitySpinner>("McpSpinner");
            if (mcpIcon == null || mcpSpinner == null) return;

            if (ViewModel is null) return;

            // Subscribe to activity state on UI thread
            this.ViewModel
                .WhenAnyValue(vm => vm.IsMCPActive)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(active =>
                {
                    if (active)
                    {
                        // The class is added only when absent, so repeated true values leave a
                        // single entry.
                        if (!mcpSpinner.Classes.Contains("mcpActive"))
                            mcpSpinner.Classes.Add("mcpActive");
                    }
                    else
                    {
                        // Removing a class that isn't present has no effect.
                        mcpSpinner.Classes.Remove("mcpActive");
                    }
                })
                .DisposeWith(disposables);

            // Subscribe to state changes on UI thread
            this.ViewModel
                .WhenAnyValue(vm => vm.MCPServerStatus)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(status =>
                {
                    switch (status)
                    {
                        case MCPServerStatus.Running:
                            mcpIcon.Foreground = RunningBrush;
                            mcpIcon.Opacity = 1.0;
                            break;
                        case MCPServerStatus.Error:
                            mcpIcon.Foreground = ErrorBrush;
                            mcpIcon.Opacity = 1.0;
                            break;
                        // Covers Stopped and any other status value. The theme brush is used when
                        // it resolves to an IBrush; otherwise gray is used. Half opacity dims the
                        // icon.
                        default:
                            // Stopped - use the standard status bar foreground color
                            mcpIcon.Foreground = mcpIcon.TryFindResource("StatusBarForegroundBrush", out var brush)
                                ? brush as IBrush ?? Brushes.Gray
                                : Brushes.Gray;
                            mcpIcon.Opacity = 0.5;
                            break;
                    }
                })
                .DisposeWith(disposables);
        });
    }

    private void LicenseStatusOnDoubleTapped(object sender, TappedEventArgs e)
    {
        // Execute returns an observable that runs the command when subscribed. The result is
        // ignored. If there is no view model, the subscription is null and nothing runs.
        using var subscription = ViewModel?.ShowLicenseKeyCommand.Execute().Subscribe(unit => { });
    }

    private void OnAssignTaskClick(object? sender, RoutedEventArgs e)
    {
        // With no view model the handler does nothing, and the flyout stays open.
        if (ViewModel is null) return;
        using var subscription = ViewModel.AssignTaskCommand.Execute().Subscribe(_ => { });
        // After the command starts, the flyout on the task chip button is hidden, if the button
        // and flyout exist.
        var button = this.FindControl<Button>("TaskChipButton");
        button?.Flyout?.Hide();
    }

    private void OnClearTaskClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        // Same pattern as assigning a task: run the command, then close the chip's flyout.
        using var subscription = ViewModel.ClearTaskCommand.Execute().Subscribe(_ => { });
        var button = this.FindControl<Button>("TaskChipButton");
        button?.Flyout?.Hide();
    }

    private void OnOpenTaskInBrowserClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        // Same pattern again, using the command that opens the task in the browser.
        using var subscription = ViewModel.OpenTaskInBrowserCommand.Execute().Subscribe(_ => { });
        var button = this.FindControl<Button>("TaskChipButton");
        button?.Flyout?.Hide();
    }
}
