/*
 * Message carrying one TabControlViewModelBase, assigned once in the constructor and exposed
 * read-only.
 */
using EldeTia.Client.ViewModels;


namespace EldeTia.Client.Events;

public class OpenTabViewModelEvent
{
    public TabControlViewModelBase ViewModel { get; }
    public OpenTabViewModelEvent(TabControlViewModelBase viewModel) => ViewModel = viewModel;
}
