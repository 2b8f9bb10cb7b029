/*
 * Hides every flyout in this view once the view model's selected recent task becomes non-null.
 * Each data context change to that view model type adds a subscription whose callback, on the main
 * thread, calls CloseFlyouts, which walks the visual tree through the recursive iterator
 * FindFlyouts.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using ReactiveUI;

namespace EldeTia.Client.Views;

/// <summary>
/// Sub-view of the release workflow for selecting the work item
/// that the changes are linked to.
/// </summary>
public partial class WorkItemSubView : UserControl
{
    public WorkItemSubView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            if (DataContext is ViewModels.WorkItemSubViewModel vm)
            {
                vm.WhenAnyValue(x => x.SelectedRecentTask)
                    .Where(t => t is not null)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ =>
                    {
                        CloseFlyouts();
                    });
            }
        };
    }

    private void CloseFlyouts()
    {
        foreach (var flyout in FindFlyouts(this))
        {
            flyout.Hide();
        }
    }

    private static IEnumerable<FlyoutBase> FindFlyouts(Visual visual)
    {
        if (visual is Control control)
        {
            // A button with both an attached flyout and its own Flyout yields two entries.
            var attached = FlyoutBase.GetAttachedFlyout(control);
            if (attached is not null)
                yield return attached;

            // Check if this visual owns a flyout
            if (control is Button { Flyout: not null } button)
                yield return button.Flyout;
        }

        // Depth-first and lazy: children are visited only as the caller enumerates.
        foreach (var child in visual.GetVisualChildren())
        {
            if (child is Visual childVisual)
            {
                foreach (var f in FindFlyouts(childVisual))
                    yield return f;
            }
        }
    }
}
