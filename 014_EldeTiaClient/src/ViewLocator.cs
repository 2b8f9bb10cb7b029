using Avalonia.Controls;
using Avalonia.Controls.Templates;
using EldeTia.Client.ViewModels;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace EldeTia.Client;

/// <summary>
/// Resolves a View from a ViewModel by convention:
/// every "ViewModel" in the full type name is replaced by "View"
/// (ViewModels.MyViewModel -> Views.MyView).
/// View instances are cached so navigating back to a tab restores
/// the full visual tree instead of building it again.
/// </summary>
internal sealed class ViewLocator : IDataTemplate
{
    /// <summary>
    /// Keyed weakly on the view model, so a view lives only as long as its view model is
    /// referenced.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Control> _viewCache = new();
    private static readonly HashSet<Type> _noCacheTypes = [];

    public Control? Build(object? param)
    {
        if (param is null)
        {
            return null;
        }

        // Types in this set always get a fresh view and are never stored in the cache.
        var skipCache = _noCacheTypes.Contains(param.GetType());

        // Return cached view if it exists and is no longer parented
        // (meaning the user navigated away and is now navigating back)
        if (!skipCache && _viewCache.TryGetValue(param!, out var cached)
            && cached.Parent is null)
        {
            return cached;
        }

        // Every occurrence is replaced, not just the suffix, so a namespace segment "ViewModels"
        // and a class suffix "ViewModel" both map to View.
        var name = param!.GetType().FullName!.Replace("ViewModel", "View");
        var type = Type.GetType(name);

        if (type is null)
        {
            // Type.GetType without an assembly-qualified name only searches the calling assembly
            // and the core library, so the view model's own assembly is searched as a fallback.
            type = param.GetType().Assembly.GetType(name);
        }

        if (type is not null)
        {
            var control = (Control)Activator.CreateInstance(type)!;
            if (control is ReactiveUI.IViewFor view)
            {
                view.ViewModel = param;
            }
            else
            {
                control.DataContext = param;
            }

            if (!skipCache)
            {
                _viewCache.AddOrUpdate(param!, control);
            }
            return control;
        }

        return new TextBlock { Text = "View Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
