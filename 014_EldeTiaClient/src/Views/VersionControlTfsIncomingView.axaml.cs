/*
 * On each activation, starts the view model's asynchronous initialization and makes a double-tap
 * on the incoming grid run the view-changeset command. Both are registered with the activation's
 * disposables, so they are released on deactivation.
 */
using Avalonia.ReactiveUI;
using Avalonia.Interactivity;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using ReactiveUI;
using Avalonia.Controls;
using Avalonia.Input;
using EldeTia.Client.ViewModels;
using EldeTia.Client.Converters;
using EldeTia.VersionControl.VersionControl;

namespace EldeTia.Client.Views;

public partial class VersionControlTfsIncomingView : ReactiveUserControl<VersionControlTfsIncomingViewModel>
{
  public VersionControlTfsIncomingView()
  {
    InitializeComponent();

    this.WhenActivated((CompositeDisposable disposables) =>
    {
      if (ViewModel != null)
      {
        // Subscribing is what starts Initialize, and the empty error handler discards its
        // exceptions.
        var res = Observable.FromAsync(async () => await ViewModel.Initialize()).Subscribe(_ => { }, ex => { });
        disposables.Add(res);

        var incomingGrid = this.FindControl<DataGrid>("IncomingDataGrid");
        if (incomingGrid != null)
        {
          incomingGrid.DoubleTapped += OnIncomingDoubleTapped;
          // Unhooking here keeps reactivation from attaching a second handler.
          disposables.Add(Disposable.Create(() =>
          {
            incomingGrid.DoubleTapped -= OnIncomingDoubleTapped;
          }));
        }
      }
    });
  }

  private void OnIncomingDoubleTapped(object? sender, TappedEventArgs e)
  {
    if (ViewModel?.SelectedIncomingEntry != null)
    {
      // Execute runs only once subscribed, and command errors are ignored.
      ViewModel.ViewChangesetCommand.Execute(Unit.Default).Subscribe(_ => { }, ex => { });
    }
  }
}
