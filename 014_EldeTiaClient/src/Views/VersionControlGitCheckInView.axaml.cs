/*
 * Code-behind for a check-in window that mirrors the staged list's multi-selection into the view
 * model, opens a diff on double-tap, and hides open flyouts once a recent task is picked. Only the
 * constructor taking a view model wires these behaviours. The parameterless constructor just loads
 * the XAML, so a window built that way gets no selection sync, diff shortcut or flyout closing.
 * Flyout closing walks the window's whole visual tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.VisualTree;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.ViewModels;
using EldeTia.Common.Logging;
using EldeTia.VersionControl.VersionControl;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.Views;

public partial class VersionControlGitCheckInView : Window
{
    private ListBox? _stagedListBox;
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    public VersionControlGitCheckInView()
    {
        InitializeComponent();
    }

    public VersionControlGitCheckInView(VersionControlGitCheckInViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        // Find the staged ListBox for selection handling
        _stagedListBox = this.FindControl<ListBox>("StagedListBox");
        // If the XAML has no control named StagedListBox, selection sync and the double-tap diff
        // are silently skipped.
        if (_stagedListBox != null)
        {
            _stagedListBox.SelectionChanged += OnStagedSelectionChanged;
            _stagedListBox.DoubleTapped += OnStagedDoubleTapped;
        }

        // Close recent tasks popup when an item is selected
        viewModel.WhenAnyValue(x => x.SelectedRecentTask)
            .Where(t => t is not null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => CloseFlyouts());
    }

    /// <summary>
    /// Rebuilds SelectedStagedEntries from scratch on every change: selecting rows A and B clears
    /// the collection and then adds both, so it always matches the ListBox rather than
    /// accumulating.
    /// </summary>
    private void OnStagedSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not VersionControlGitCheckInViewModel viewModel || _stagedListBox == null)
        {
            return;
        }

        // Update the ViewModel's SelectedStagedEntries
        viewModel.SelectedStagedEntries.Clear();
        if (_stagedListBox.SelectedItems != null)
        {
            foreach (var item in _stagedListBox.SelectedItems)
            {
                if (item != null)
                {
                    viewModel.SelectedStagedEntries.Add(item);
                }
            }
        }
    }

    private void OnStagedDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is VersionControlGitCheckInViewModel viewModel && viewModel.SelectedStagedEntry != null)
        {
            // Subscribing is what runs the reactive command; the empty error callback stops a
            // failed diff from surfacing as an unhandled observable error.
            viewModel.ShowDiffCommand.Execute().Subscribe(_ => { }, ex => { });
        }
    }

    private void CloseFlyouts()
    {
        foreach (var flyout in FindFlyouts(this))
        {
            flyout.Hide();
        }
    }

    /// <summary>
    /// Depth-first: a control's attached flyout comes before a Button's own Flyout, so a button
    /// with both yields both, and then its visual children are searched.
    /// </summary>
    private static IEnumerable<FlyoutBase> FindFlyouts(Visual visual)
    {
        if (visual is Control control)
        {
            var flyout = FlyoutBase.GetAttachedFlyout(control);
            if (flyout is not null)
            {
                yield return flyout;
            }

            if (control is Button { Flyout: not null } button)
            {
                yield return button.Flyout;
            }
        }

        if (visual is not null)
        {
            foreach (var child in visual.GetVisualChildren())
            {
                if (child is null)
                {
                    continue;
                }

                foreach (var flyout in FindFlyouts(child))
                {
                    yield return flyout;
                }
            }
        }
    }
}
