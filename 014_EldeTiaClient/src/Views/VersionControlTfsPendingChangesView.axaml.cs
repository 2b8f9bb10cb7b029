/*
 * Connects the pending-changes view to its view model while the view is active. On activation it
 * starts the view model's asynchronous Initialize, then looks up the unstaged and staged list
 * boxes and attaches selection and double-tap handlers to whichever ones are found. Selection
 * handlers copy each list box's current selection into the view model's selection collections.
 * Double-taps run the view model's diff or check-in command. Handlers are detached when the
 * activation's disposables are disposed.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using Avalonia.ReactiveUI;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class VersionControlTfsPendingChangesView : ReactiveUserControl<VersionControlTfsPendingChangesViewModel>
{
    /// <summary>
    /// Assigned only during activation through FindControl, so these stay null before then or when
    /// no control with the name exists.
    /// </summary>
    private ListBox? _unstagedListBox;
    private ListBox? _stagedListBox;

    public VersionControlTfsPendingChangesView()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            // With no view model at activation time, nothing is initialized and no handler is
            // attached.
            if (ViewModel is not null)
            {
                // Initialize and load data
                Observable.FromAsync(() => ViewModel.Initialize())
                    .Subscribe(
                        _ => { },
                        ex => { })
                    .DisposeWith(disposables);
                
                // Get ListBox controls and subscribe to selection changes
                _unstagedListBox = this.FindControl<ListBox>("UnstagedListBox");
                // These names must match the x:Name values in the view's markup, or the lookups
                // return null and that list gets no handlers.
                _stagedListBox = this.FindControl<ListBox>("StagedListBox");
                
                if (_unstagedListBox is not null)
                {
                    _unstagedListBox.SelectionChanged += OnUnstagedSelectionChanged;
                    _unstagedListBox.DoubleTapped += OnUnstagedDoubleTapped;
                    
                    // Unsubscribe on disposal
                    Disposable.Create(() =>
                    {
                        if (_unstagedListBox is not null)
                        {
                            _unstagedListBox.SelectionChanged -= OnUnstagedSelectionChanged;
                            _unstagedListBox.DoubleTapped -= OnUnstagedDoubleTapped;
                        }
                    }).DisposeWith(disposables);
                }
                
                if (_stagedListBox is not null)
                {
                    _stagedListBox.SelectionChanged += OnStagedSelectionChanged;
                    _stagedListBox.DoubleTapped += OnStagedDoubleTapped;
                    
                    // Unsubscribe on disposal
                    Disposable.Create(() =>
                    {
                        if (_stagedListBox is not null)
                        {
                            _stagedListBox.SelectionChanged -= OnStagedSelectionChanged;
                            _stagedListBox.DoubleTapped -= OnStagedDoubleTapped;
                        }
                    }).DisposeWith(disposables);
                }
            }
        });
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnUnstagedSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Keeps the view model's collection an exact copy of the list box's selection by clearing
        // it and refilling it on every change; for example, if three rows are selected and one is
        // deselected, the collection ends with the remaining two.
        if (ViewModel is null || _unstagedListBox is null)
            return;

        // Clear existing selection
        ViewModel.SelectedUnstagedEntries.Clear();
        
        // Add all selected items
        if (_unstagedListBox.SelectedItems is not null)
        {
            // SelectedItems is a non-generic list, so Cast<object> turns it into a sequence that
            // AddRange accepts.
            ViewModel.SelectedUnstagedEntries.AddRange(_unstagedListBox.SelectedItems.Cast<object>());
        }
    }

    private void OnStagedSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ViewModel is null || _stagedListBox is null)
            return;

        // Clear existing selection
        ViewModel.SelectedStagedEntries.Clear();
        
        // Add all selected items
        if (_stagedListBox.SelectedItems is not null)
        {
            ViewModel.SelectedStagedEntries.AddRange(_stagedListBox.SelectedItems.Cast<object>());
        }
    }

    private void OnUnstagedDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Double-click on unstaged: View Diff
        if (ViewModel?.SelectedUnstagedEntry is not null)
        {
            // Execute returns an observable, and subscribing is what makes the command run;
            // exceptions go to the empty error handler.
            ViewModel.ViewDiffCommand.Execute().Subscribe(_ => { }, ex => { });
        }
    }

    private void OnStagedDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Double-click on staged: Check In all staged items
        if (ViewModel is not null && ViewModel.StagedEntries.Count > 0)
        {
            ViewModel.CheckInCommand.Execute().Subscribe(_ => { }, ex => { });
        }
    }
}
