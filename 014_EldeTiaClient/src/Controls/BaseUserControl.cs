/*
 * Base view for ReactiveUI user controls bound to a ViewModelBase subtype. It keeps the activation
 * subscription in a CompositeDisposable, and Dispose releases that subscription after clearing
 * ViewModel.
 */
using System.Reactive.Disposables;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;

using Microsoft.Extensions.Logging;
using ReactiveUI;
using Avalonia.ReactiveUI;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Controls;

public abstract class BaseUserControl<T> : ReactiveUserControl<T>, IDisposable where T : ViewModelBase
{
    private readonly CompositeDisposable _disposables = new CompositeDisposable();

    protected BaseUserControl()
    {
        this.WhenActivated( disposables =>
        {
        }).DisposeWith(_disposables);
    }

    public void Dispose()
    {
        ViewModel = null;
        _disposables.Dispose();
    }
}
