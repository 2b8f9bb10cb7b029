using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using EldeTia.Client.Contracts.Contexts;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Maps a view model type full name to a Window type and shows a new window for each request.
/// </summary>
public class VisualizerService : IVisualizerService
{
    private readonly IViewLocatorService _viewLocatorService;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    protected readonly ConcurrentDictionary<string, Type> RegisteredWindows = new();

    public VisualizerService(IViewLocatorService viewLocatorService)
    {
        _viewLocatorService = viewLocatorService;
        ArgumentNullException.ThrowIfNull(viewLocatorService);
    }

    /// <inheritdoc />
    public async Task<bool?> ShowDialog(object viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // ShowContext always returns true or false, so the nullable result is never null here.
        return await ShowContext(new VisualizerContext
        {
            Data = viewModel,
            IsModal = true
        });
    }

    private async Task<bool> ShowContext(VisualizerContext context)
    {
        object? data = context.Data;
        if (data != null)
        {
            Type vmType = data.GetType();
            // The view model's full name is the registry key, so registration must run before the
            // name is defaulted and looked up.
            RegisterViewForViewModelIfRequired(vmType);

            if (string.IsNullOrWhiteSpace(context.Name))
            {
                context.Name = vmType.FullName ?? string.Empty;
            }
        }

        if (!string.IsNullOrWhiteSpace(context.Name))
        {
            EnsureViewIsRegistered(context.Name);
        }

        // The indexer throws KeyNotFoundException when no window was registered, including when
        // the name is empty.
        Type viewType = RegisteredWindows[context.Name];
        // Looks for a constructor taking the view model, which receives the data context itself.
        System.Reflection.ConstructorInfo? constructor = context.Data != null
            ? viewType.GetConstructorEx([context.Data.GetType()])
            : null;

        Window? view = null;
        bool constructedWithInjection = false;

        if (constructor != null)
        {
            try
            {
                // Only the data is passed, so the constructor must take exactly one parameter.
                view = (Window)constructor.Invoke([context.Data!]);
                constructedWithInjection = true;
                _logger.LogDebug("Constructed view using injection constructor");
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Failed to construct view using injection constructor");
            }
        }

        // Reached when there is no injection constructor or when invoking it threw.
        if (view == null)
        {
            // Let's try the default constructor, maybe it was set in xaml...
            _logger.LogDebug("No constructor with data (of type '{type}') injection found, trying default constructor", context.Data?.GetType().FullName);
            System.Reflection.ConstructorInfo? defaultConstructor = viewType.GetConstructorEx(Type.EmptyTypes);
            if (defaultConstructor == null)
            {
                _logger.LogError("View '{type}' does not have an injection or default constructor thus cannot be constructed", viewType.Name);
                return false;
            }

            try
            {
                view = (Window)defaultConstructor.Invoke(null);
                _logger.LogDebug("Constructed view using default constructor");
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to construct view using default constructor");
                return false;
            }
        }

        // An injection-constructed view is expected to set its own DataContext, so it is not
        // overwritten here.
        if (!constructedWithInjection)
        {
            // Only set DataContext if not already provided via constructor injection
            view.DataContext = context.Data;
        }

        // The window is created on the calling thread but shown on the UI thread, so callers
        // should already be on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (context.IsModal)
            {
                // Modal windows are owned by the main window; the returned task completes only
                // after the dialog closes.
                await view.ShowDialog(WindowHelper.Instance.MainWindow);
            }
            else
            {
                view.Show();
            }
        });

        return true;
    }

    /// <summary>
    ///     Registers the window type for given view model type.
    /// </summary>
    /// <param name="viewModelType">The view model type used to register the window type for.</param>
    protected virtual void RegisterViewForViewModelIfRequired(Type viewModelType)
    {
        string key = viewModelType.FullName ?? string.Empty;

        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        if (RegisteredWindows.ContainsKey(key))
        {
            return;
        }
        
        Type? windowType = _viewLocatorService.ResolveView(viewModelType);
        if (windowType != null)
        {
            // Passing true is harmless here because the key was just checked as absent, apart from
            // a concurrent registration.
            Register(key, windowType, true);
        }
    }

    /// <summary>
    ///     Registers a window type for the given logical window name.
    /// </summary>
    /// <param name="name">The name to register, typically the view model type full name.</param>
    /// <param name="windowType">The Window type to create an instance of.</param>
    /// <param name="throwExceptionIfExists">if set to <c>true</c>, throws an exception if the name is already registered.</param>
    public virtual void Register(string name, Type windowType, bool throwExceptionIfExists = true)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(windowType);

        if (RegisteredWindows.ContainsKey(name))
        {
            if (throwExceptionIfExists)
            {
                throw new InvalidOperationException($"The view model '{name}' is already registered.");
            }

            // Overwrites an existing mapping only when the caller allows it.
            RegisteredWindows[name] = windowType;
            _logger.LogDebug("Registered view model '{0}' with '{1}' in the VisualizerService", name, windowType.FullName);
        }
        else
        {
            RegisteredWindows.TryAdd(name, windowType);
            _logger.LogDebug("Registered view model '{0}' with '{1}' in the VisualizerService", name, windowType.FullName);
        }
    }

    /// <summary>
    ///     Checks if a view for a given view model has been registered in the view cache.
    /// </summary>
    /// <param name="name">The name to check.</param>
    protected virtual void EnsureViewIsRegistered(string name)
    {
        lock (RegisteredWindows)
        {
        }
    }
}
