/*
 * Pairs a closed view model with its result, which may be true, false or null. A null view model
 * is rejected at construction with ArgumentNullException, so ViewModel is never null.
 */
using EldeTia.Client.ViewModels.Interfaces;

namespace EldeTia.Client.Events;

/// <summary>
/// Event data for a ViewModel close event.
/// </summary>
public class ViewModelClosedEventArgs : EventArgs
{
    public ViewModelClosedEventArgs(IViewModel viewModel, bool? result)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ViewModel = viewModel;
        Result = result;
    }

    public IViewModel ViewModel { get; private set; }
    public bool? Result { get; private set; }
}
