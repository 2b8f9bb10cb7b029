/*
 * Message carrying a single ViewModelBase, assigned once through the constructor.
 */
using EldeTia.Client.ViewModels;


namespace EldeTia.Client.Events;

public class CloseTabEvent
{
    public ViewModelBase ViewModel { get; }
    public CloseTabEvent(ViewModelBase viewModel) => ViewModel = viewModel;

}
