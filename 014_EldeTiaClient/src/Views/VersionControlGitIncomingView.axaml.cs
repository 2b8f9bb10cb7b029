/*
 * Code-behind for a view of incoming version-control changes and conflicts. Each time the view
 * activates, it starts the view model's initialization and hooks the incoming list box and the
 * conflicts grid. Their selections are mirrored into view-model collections, and a double-tap on
 * an incoming entry runs the view-commit command. Each handler attached during activation is
 * registered with the activation's disposables, so it is detached on deactivation.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using EldeTia.Client.ViewModels;
using EldeTia.VersionControl.VersionControl;
using ReactiveUI;

namespace EldeTia.Client.Views;

public partial class VersionControlGitIncomingView : ReactiveUserControl<VersionControlGitIncomingViewModel>
{

    public VersionControlGitIncomingView()
    {
        InitializeComponent();

        // Anything added to disposables is disposed when the view deactivates, so the handlers are
        // attached only once per activation.
        this.WhenActivated(disposables =>
        {
            // Load data when view is activated
            // Wrap in Task to catch any synchronous exceptions too
            if (ViewModel != null)
            {
                // FromAsync does not call Initialize until it is subscribed, so it runs once per
                // activation. Its errors end in the empty error callback rather than propagating
                // out of the subscription.
                var subscription = Observable.FromAsync(() => ViewModel.Initialize())
                    .Subscribe(
                        _ => { },
                        ex => { }
                    );
                disposables.Add(subscription);

                // Subscribe to incoming entries selection changes
                _incomingListBox = this.FindControl<ListBox>("IncomingListBox");
                if (_incomingListBox != null)
                {
                    _incomingListBox.SelectionChanged += OnIncomingSelectionChanged;
                    _incomingListBox.DoubleTapped += OnIncomingDoubleTapped;

                    // The removal reads the field when it is disposed, not when it is registered.
                    disposables.Add(Disposable.Create(() =>
                    {
                        if (_incomingListBox != null)
                        {
                            _incomingListBox.SelectionChanged -= OnIncomingSelectionChanged;
                            _incomingListBox.DoubleTapped -= OnIncomingDoubleTapped;
                        }
                    }));
                }

                _conflictsDataGrid = this.FindControl<DataGrid>("ConflictsDataGrid");
                if (_conflictsDataGrid != null)
                {
                    _conflictsDataGrid.SelectionChanged += OnConflictsSelectionChanged;

                    disposables.Add(Disposable.Create(() =>
                    {
                        if (_conflictsDataGrid != null)
                        {
                            _conflictsDataGrid.SelectionChanged -= OnConflictsSelectionChanged;
                        }
                    }));
                }
            }
        });
    }

    /// <summary>
    /// Applies only the change reported by the event, so SelectedIncomingEntries keeps the order of
    /// selection. For example, selecting A, then adding B, then deselecting A gives [A], then
    /// [A,B], then [B]. The Contains check stops an item from being added twice.
    /// </summary>
    private void OnIncomingSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ViewModel == null || _incomingListBox == null)
            return;

        // Remove deselected entries
        foreach (var item in e.RemovedItems)
        {
            ViewModel.SelectedIncomingEntries.Remove(item);
        }

        // Add newly selected entries
        foreach (var item in e.AddedItems)
        {
            if (!ViewModel.SelectedIncomingEntries.Contains(item))
            {
                ViewModel.SelectedIncomingEntries.Add(item);
            }
        }
    }

    /// <summary>
    /// Same delta logic as the incoming list, but items that are not VersionControlConflict are
    /// ignored.
    /// </summary>
    private void OnConflictsSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ViewModel == null)
            return;

        // Remove deselected entries
        foreach (var item in e.RemovedItems)
        {
            if (item is VersionControlConflict conflict)
            {
                ViewModel.SelectedConflictEntries.Remove(conflict);
            }
        }

        // Add newly selected entries
        foreach (var item in e.AddedItems)
        {
            if (item is VersionControlConflict conflict && !ViewModel.SelectedConflictEntries.Contains(conflict))
            {
                ViewModel.SelectedConflictEntries.Add(conflict);
            }
        }
    }

    private void OnIncomingDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // The command runs only when Subscribe is called on the observable that Execute returns.
        if (ViewModel?.SelectedIncomingEntry != null)
            ViewModel.ViewSelectedCommitCommand.Execute().Subscribe(_ => { }, ex => { });
    }

    /// <summary>
    /// Reference to the incoming list box for selection subscription management
    /// </summary>
    private ListBox? _incomingListBox;

    /// <summary>
    /// Reference to the conflicts DataGrid for subscription management
    /// </summary>
    private DataGrid? _conflictsDataGrid;
}
