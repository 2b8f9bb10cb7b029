// ReSharper disable once CheckNamespace

namespace EldeTia.Client.Utils;

using System;
using Avalonia.Controls;
using EldeTia.Client.Extensions;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;

/// <summary>
/// <see cref="ViewHelper"/> provides utility methods for constructing view and view-model pairs.
/// </summary>
public static class ViewHelper
{
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Constructs a <see cref="Control"/> view instance with the specified view model as the data context.
    /// </summary>
    /// <param name="viewType">The type of the view to construct.</param>
    /// <param name="dataContext">The data context (view model) to assign to the created view.</param>
    /// <returns>The constructed view as a <see cref="Control"/>, or <c>null</c> if construction fails.</returns>
    public static Control? ConstructViewWithViewModel(Type viewType, object dataContext)
    {
        ArgumentNullException.ThrowIfNull(viewType);
        ArgumentNullException.ThrowIfNull(dataContext);

        // Looks up the constructor by the data context's runtime type, not by a declared
        // view-model type.
        var constructor = viewType.GetConstructorEx([ dataContext.GetType() ]);
        Control? view = null;

        if (constructor != null)
        {
            try
            {
                // A type that is not a Control throws InvalidCastException here. That falls
                // through to the default-constructor attempt below.
                view = (Control?) constructor.Invoke([ dataContext ]);
                Logger.LogDebug("Constructed view {type} using injection constructor", viewType.FullName);
                // DataContext is assigned even after injection, so bindings see the view model
                // whether or not the constructor sets it.
                view!.DataContext = dataContext;
                return view;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to construct view {type} using injection constructor", viewType.FullName);
            }
        }

        // Also reached when the injection constructor exists but threw.
        Logger.LogDebug("No constructor with argument '{type}' found, trying default constructor", dataContext.GetType().FullName);

        var defaultConstructor = viewType.GetConstructorEx([]);

        if (defaultConstructor == null)
        {
            Logger.LogError("View '{type}' does not have an injection or default constructor thus cannot be constructed", viewType.Name);
            return null;
        }

        try
        {
            view = (Control?) defaultConstructor.Invoke([]);
            Logger.LogDebug("Constructed view {type} using default constructor", viewType.FullName);
            view!.DataContext = dataContext;
            return view;
        }
        catch (Exception ex)
        {
            // Failures are logged and turned into null. Callers must handle a null view.
            Logger.LogError(ex, "Failed to construct view {type} using default constructor", viewType.FullName);
            return null;
        }
    }
}
