// Stands in for MsBox.Avalonia.Base.IMsBox<T>: a message box that shows and returns the button pressed.
using Avalonia.Controls;

namespace MsBox.Avalonia.Base;

public interface IMsBox<T>
{
    Task<T> ShowWindowDialogAsync(Window owner);
    Task<T> ShowWindowAsync();
}
