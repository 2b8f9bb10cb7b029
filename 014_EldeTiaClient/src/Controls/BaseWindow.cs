/*
 * Base window for views bound to a ViewModelBase subtype. It follows the application theme through
 * App.CurrentThemeChanged. While active, it answers the view model's close and parent-window
 * interactions. When the window closes, it tells the view model and then disposes itself, which
 * unsubscribes the theme handler.
 */
using System.Reactive.Disposables;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;

using ReactiveUI;
using System.Windows.Input;
using Avalonia.ReactiveUI;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Controls;

public abstract class BaseWindow<T> : ReactiveWindow<T>, IDisposable where T : ViewModelBase
{
    private readonly CompositeDisposable _disposables = new CompositeDisposable();

    protected BaseWindow()
    {
        // Starts from the current theme; later changes come through the event.
        RequestedThemeVariant = App.CurrentTheme;
        App.CurrentThemeChanged += OnAppThemeChanged;
        this.WhenActivated( disposables =>
        {
            // The handlers are registered on each activation and removed when the activation's
            // disposables are disposed.
            ViewModel!.CloseInteraction.RegisterHandler( CloseWindow ).DisposeWith( disposables );
            ViewModel!.ParentWindowInteraction.RegisterHandler( ParentWindow ).DisposeWith( disposables );
        }).DisposeWith(_disposables);
    }

    private void ParentWindow( IInteractionContext<ViewModelBase, Window?> interaction )
    {
        // Answers the interaction with this window itself.
        interaction.SetOutput( this );
    }

    protected virtual void UpdateCursor( bool show )
    {
        Cursor = Cursor.Default;
    }

    private void CloseWindow( IInteractionContext<ViewModelBase, bool> interaction )
    {
        // The output is set before Close so the interaction completes even as the window shuts.
        interaction.SetOutput( true );
        Close();
    }

    protected override void OnClosed( EventArgs e )
    {
        // The view model is notified before Dispose runs, because Dispose sets ViewModel to null.
        ViewModel?.Close(false);
        base.OnClosed( e );
        Dispose();
    }

    private void OnAppThemeChanged( object? sender, ThemeVariant theme )
    {
        RequestedThemeVariant = theme;
    }

    public void Dispose()
    {
        App.CurrentThemeChanged -= OnAppThemeChanged;
        ViewModel = null;
        _disposables.Dispose();
    }
}
