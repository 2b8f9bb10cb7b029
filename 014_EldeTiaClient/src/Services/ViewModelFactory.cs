/*
 * Builds view models through ActivatorUtilities, so any constructor parameter the caller does not
 * supply is resolved from the injected service provider, and each creation is logged at debug
 * level.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels;
using EldeTia.Common.Logging;

namespace EldeTia.Client.Services;

public class ViewModelFactory : IViewModelFactory
{
    private readonly IServiceProvider serviceProvider;
    private readonly ILogger _logger;

    public ViewModelFactory(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
        _logger = LogManager.GetCurrentClassLogger();
    }

    public TViewModel CreateViewModel<TViewModel>() where TViewModel : ViewModelBase
    {
        _logger.LogDebug("Creating ViewModel {Name}", typeof(TViewModel).Name);
        // The view model type need not be registered in the container; ActivatorUtilities picks a
        // constructor and fills every parameter from the provider.
        return ActivatorUtilities.CreateInstance<TViewModel>(serviceProvider);
    }

    public TViewModel CreateViewModel<TViewModel>(params object[] args)
        where TViewModel : ViewModelBase
    {
        _logger.LogDebug("Creating ViewModel {Name} with arguments", typeof(TViewModel).Name);
        // Explicit arguments are matched to constructor parameters by type, and the remaining
        // parameters come from the provider.
        return ActivatorUtilities.CreateInstance<TViewModel>(serviceProvider, args);
    }

    public VersionControlHistoryViewModel CreateVersionControlHistoryViewModel(string relativePath)
    {
        _logger.LogDebug("Creating VersionControlHistoryViewModel for path: {Path}", relativePath);
        // relativePath is the only explicit argument, so the view model's constructor needs a
        // string parameter to receive it.
        return ActivatorUtilities.CreateInstance<VersionControlHistoryViewModel>(serviceProvider, relativePath);
    }
}
