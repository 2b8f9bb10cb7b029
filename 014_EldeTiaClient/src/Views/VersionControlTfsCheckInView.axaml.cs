/*
 * Runs the TFS check-in dialog window. The constructor that takes a view model sets it as the data
 * context and closes the window once the view model's DialogResult moves off None. It also hides
 * open flyouts each time a recent task is selected, and starts the view model's Initialize without
 * waiting for it. Flyouts are found by walking the visual tree from the window.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using EldeTia.Client.ViewModels;
using ReactiveUI;

namespace EldeTia.Client.Views;

public partial class VersionControlTfsCheckInView : Window
{
    /// <summary>
    /// Loads the markup only, with no view model or subscriptions attached.
    /// </summary>
    public VersionControlTfsCheckInView()
    {
        InitializeComponent();
    }

    public VersionControlTfsCheckInView(VersionControlTfsCheckInViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // Close when dialog completes
        viewModel.WhenAnyValue(x => x.DialogResult)
            .Where(r => r != Services.DialogResult.None)
            .Take(1)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => Close());

        // Close popups when a task is selected from the recent list
        viewModel.WhenAnyValue(x => x.SelectedRecentTask)
            .Where(t => t != null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => CloseFlyouts());

        // Initialize the view model in the background
        Observable.FromAsync(() => viewModel.Initialize())
            .Subscribe(_ => { }, _ => { });
    }

    private void CloseFlyouts()
    {
        // The window is also a Control, so FindFlyouts(this) yields this same attached flyout
        // again.
        var popup = FlyoutBase.GetAttachedFlyout(this);
        popup?.Hide();

        foreach (var flyout in FindFlyouts(this))
            flyout.Hide();
    }

    /// <summary>
    /// Lazily walks the tree depth-first, yielding a control's own flyouts before those of its
    /// descendants.
    /// </summary>
    private static IEnumerable<FlyoutBase> FindFlyouts(Avalonia.Visual visual)
    {
        if (visual is Control control)
        {
            var flyout = FlyoutBase.GetAttachedFlyout(control);
            if (flyout != null)
                yield return flyout;

            // The property pattern matches only Buttons whose Flyout is non-null, so a Button can
            // yield both an attached flyout and this one.
            if (control is Button { Flyout: { } btnFlyout })
                yield return btnFlyout;
        }

        if (visual is not null)
        {
            foreach (var child in visual.GetVisualChildren())
            {
                if (child is not null)
                {
                    foreach (var flyout in FindFlyouts(child))
                        yield return flyout;
                }
            }
        }
    }
}
