using EldeTia.Client.Events;

namespace EldeTia.Client.ViewModels.Interfaces;

public interface IViewModel
{
    /// <summary>
    ///     Raised when the viewmodel is closed.
    /// </summary>
    event AsyncEventHandler<ViewModelClosedEventArgs> Closed;
}
