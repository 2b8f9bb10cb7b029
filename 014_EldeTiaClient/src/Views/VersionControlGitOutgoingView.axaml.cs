/*
 * Code-behind for a view that lists unstaged and staged Git entries in two list boxes. On
 * activation it starts the view model's asynchronous initialization and hooks selection and
 * double-tap handlers onto both list boxes, found by name. It registers the unhooking with the
 * activation's disposables, so each activation attaches the handlers exactly once. Selection
 * changes are mirrored into the view model's selection collections, double taps run view-model
 * commands, and changes to filter, sort or basket options clear the matching list's selection.
 */
using System;
using ReactiveUI;
using Avalonia.ReactiveUI;
using Avalonia.Controls;
using Avalonia.Input;
using EldeTia.Client.ViewModels;
using System.Linq;
using System.Reactive.Linq;

namespace EldeTia.Client.Views;

public partial class VersionControlGitOutgoingView : ReactiveUserControl<VersionControlGitOutgoingViewModel>
{
    /// <summary>
    /// Set on each activation from the named controls; null before the first activation or if no
    /// control with that name exists.
    /// </summary>
    private ListBox? _unstagedListBox;
    private ListBox? _stagedListBox;

    public VersionControlGitOutgoingView()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            // Without a view model at activation time, nothing is initialized or wired.
            if (ViewModel != null)
            {
                // The empty error callback stops a failed initialization from being rethrown
                // through the subscription.
                var subscription = System.Reactive.Linq.Observable.FromAsync(() => ViewModel.Initialize())
                    .Subscribe(_ => { }, ex => { });

                disposables.Add(subscription);

                // Augment list boxes with selection and double-tap handlers
                _unstagedListBox = this.FindControl<ListBox>("UnstagedListBox");
                _stagedListBox = this.FindControl<ListBox>("StagedListBox");

                if (_unstagedListBox != null)
                {
                    _unstagedListBox.SelectionChanged += OnUnstagedSelectionChanged;
                    _unstagedListBox.DoubleTapped += OnUnstagedDoubleTapped;
                    // Removing the handlers on deactivation matters because the next activation
                    // adds them again.
                    disposables.Add(System.Reactive.Disposables.Disposable.Create(() => {
                        if (_unstagedListBox != null)
                        {
                            _unstagedListBox.SelectionChanged -= OnUnstagedSelectionChanged;
                            _unstagedListBox.DoubleTapped -= OnUnstagedDoubleTapped;
                        }
                    }));
                }

                if (_stagedListBox != null)
                {
                    _stagedListBox.SelectionChanged += OnStagedSelectionChanged;
                    _stagedListBox.DoubleTapped += OnStagedDoubleTapped;
                    disposables.Add(System.Reactive.Disposables.Disposable.Create(() => {
                        if (_stagedListBox != null)
                        {
                            _stagedListBox.SelectionChanged -= OnStagedSelectionChanged;
                            _stagedListBox.DoubleTapped -= OnStagedDoubleTapped;
                        }
                    }));
                }

                // Reset the selection when filter, sorting or basket option changes
                // This avoids a stale/invalid selection index after the lists are refreshed.
                disposables.Add(System.Reactive.Linq.Observable.Merge(
                    this.WhenAnyValue(x => x.ViewModel.UnstagedFilter).Select(_ => System.Reactive.Unit.Default),
                    this.WhenAnyValue(x => x.ViewModel.UnstagedSortOption).Select(_ => System.Reactive.Unit.Default),
                    this.WhenAnyValue(x => x.ViewModel.UnstagedShowOnlyBasketItems).Select(_ => System.Reactive.Unit.Default)
                )
                .Skip(3) // Skip initial values
                .Subscribe(_ => _unstagedListBox?.Selection?.Clear()));

                // Same pattern as the unstaged list, keyed to the staged filter, sort and basket
                // options.
                disposables.Add(System.Reactive.Linq.Observable.Merge(
                    this.WhenAnyValue(x => x.ViewModel.StagedFilter).Select(_ => System.Reactive.Unit.Default),
                    this.WhenAnyValue(x => x.ViewModel.StagedSortOption).Select(_ => System.Reactive.Unit.Default),
                    this.WhenAnyValue(x => x.ViewModel.StagedShowOnlyBasketItems).Select(_ => System.Reactive.Unit.Default)
                )
                    .Skip(3) // Skip initial values
                    .Subscribe(_ => _stagedListBox?.Selection?.Clear()));

            }
        });
    }

    private void OnUnstagedSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ViewModel == null || _unstagedListBox == null) return;
        // Clearing first and then adding makes the collection an exact copy of the current
        // selection rather than an accumulation. SelectedItems is non-generic, hence the cast to
        // object.
        ViewModel.SelectedUnstagedEntries.Clear();
        if (_unstagedListBox.SelectedItems != null)
        {
            ViewModel.SelectedUnstagedEntries.AddRange(_unstagedListBox.SelectedItems.Cast<object>());
        }
    }

    private void OnStagedSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ViewModel == null || _stagedListBox == null) return;
        ViewModel.SelectedStagedEntries.Clear();
        if (_stagedListBox.SelectedItems != null)
        {
            ViewModel.SelectedStagedEntries.AddRange(_stagedListBox.SelectedItems.Cast<object>());
        }
    }

    private void OnUnstagedDoubleTapped(object? sender, TappedEventArgs e)
    {
        // This checks the single SelectedUnstagedEntry, not the multi-selection collection filled
        // above.
        if (ViewModel?.SelectedUnstagedEntry != null)
        {
            // ReactiveCommand.Execute does nothing until subscribed, so the subscription is what
            // runs the command.
            ViewModel.ShowUnStagedDiffCommand.Execute().Subscribe(_ => { }, _ => { });
        }
    }

    private void OnStagedDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double tap on the staged list commits every staged entry, not just the tapped one, and
        // only when at least one is staged.
        if (ViewModel != null && ViewModel.StagedEntries.Count > 0)
        {
            ViewModel.CommitAllStagedCommand.Execute().Subscribe(_ => { }, _ => { });
        }
    }
}
