/*
 * Creates ViewModelBase-derived view models, with or without extra arguments, plus a dedicated
 * method building version control history from a relative path.
 */
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Services.Interfaces;

public interface IViewModelFactory
{
    TViewModel CreateViewModel<TViewModel>() where TViewModel : ViewModelBase;

    TViewModel CreateViewModel<TViewModel>(params object[] args) where TViewModel : ViewModelBase;

    VersionControlHistoryViewModel CreateVersionControlHistoryViewModel(string relativePath);
}
