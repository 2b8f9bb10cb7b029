/*
 * Loads the view's markup and, when the snapshot grid is double-tapped, runs the view model's
 * compare command for the selected item.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using EldeTia.Client.Controls;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Views;

public partial class PackageSnapshotView : BaseUserControl<PackageSnapshotViewModel>
{
    public PackageSnapshotView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        
        var grid = this.FindControl<Avalonia.Controls.TreeDataGrid>("SnapshotGrid");
        if (grid is not null)
        {
            grid.DoubleTapped += OnGridDoubleTapped;
        }
    }
    
    private void OnGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        var selected = ViewModel?.SelectedItem;
        // Only items that have metadata and a status of CHANGED or NEW trigger the comparison, so
        // other rows ignore double-taps.
        if (selected?.HasMetadata == true && (selected.Status == "CHANGED" || selected.Status == "NEW"))
        {
            ViewModel?.CompareWithSnapshotCommand.Execute().Subscribe();
        }
    }
}
