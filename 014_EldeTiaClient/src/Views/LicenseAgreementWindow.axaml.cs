using System.Reactive.Disposables;
using Avalonia.Controls;
using EldeTia.Client.ViewModels;
using ReactiveUI;
using Avalonia.ReactiveUI;

namespace EldeTia.Client.Views;

/// <summary>
/// License agreement window — modal dialog with scrollable text and Close button.
/// </summary>
public partial class LicenseAgreementWindow : ReactiveWindow<LicenseAgreementViewModel>, IDisposable
{
    private readonly CompositeDisposable _disposables = new();

    public LicenseAgreementWindow()
    {
        InitializeComponent();

        // ViewModel must be set before activation; the handler is released on deactivation.
        _ = this.WhenActivated(disposables =>
        {
            _ = ViewModel!.CloseInteraction.RegisterHandler(CloseWindow).DisposeWith(disposables);
        }).DisposeWith(_disposables);
    }

    /// <summary>
    /// When the window is closed, notify the ViewModel and dispose.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Runs on every close path, including the title-bar button, so the view model is always
        // told; the Close command reaches here through CloseInteraction.
        ViewModel?.Close(true);
        base.OnClosed(e);
        // Dispose clears ViewModel after base.OnClosed, so activation teardown cannot reach a view
        // model already closed.
        Dispose();
    }

    /// <summary>
    /// Handles the close interaction from the ViewModel — closes the window.
    /// </summary>
    private void CloseWindow(IInteractionContext<ViewModelBase, bool> obj)
    {
        Close();
    }

    public void Dispose()
    {
        ViewModel = null;
        _disposables?.Dispose();
    }
}
