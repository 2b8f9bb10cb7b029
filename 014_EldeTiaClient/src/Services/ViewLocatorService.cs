using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common.Logging;

namespace EldeTia.Client.Services;

/// <summary>
///     Service to resolve a view from given types.
/// </summary>
/// <remarks>
///     Returns the full name of the view (e.g. "Namespace.Views.Name.View"),
///     see https://github.com/reactiveui/ReactiveUI/blob/3faca13cc60506e67ce5f8929fd052ace4e85f37/ReactiveUI.Wpf/Routing/ViewsLocator.cs.
/// </remarks>
public class ViewLocatorService : IViewLocatorService
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly ConcurrentDictionary<string, HashSet<string>> _cache = new();

    /// <summary>
    ///     Collection of View naming conventions.
    /// </summary>
    private static readonly IEnumerable<string> NamingConventions = new[]
    {
        "[UP].Views.[VM]",
        "[UP].Views.[VM]View",
        "[UP].Views.[VM]Window",
        "[UP].Views.[VM]Screen"
    };

    /// <inheritdoc />
    public Type ResolveView(Type viewModelType)
    {
        ArgumentNullException.ThrowIfNull(viewModelType);
        // Only the type name and assembly are kept from the assembly-qualified name, so the cache
        // key does not depend on version or culture.
        string typeName = TypeUtils.GetTypeNameWithAssembly(viewModelType.AssemblyQualifiedName ?? string.Empty);
        // Returns null when no naming convention produced a loadable type, because the resolved
        // name is then null.
        return GetTypeFromString(Resolve(typeName));
    }

    /// <summary>
    ///     Resolves a type from the <paramref name="valueToResolve" />, typically an assembly qualified typename.
    /// </summary>
    /// <param name="valueToResolve">The value to resolve to a type.</param>
    protected virtual string? Resolve(string? valueToResolve)
    {
        IEnumerable<string> values = ResolveValues(valueToResolve);
        // With several registered views for one view model, the last one added wins; a HashSet
        // gives no guaranteed order, so callers should not rely on which one that is.
        return values.LastOrDefault();
    }

    /// <summary>
    ///     Resolves a collection of types from the <paramref name="valueToResolve" />, typically an assembly qualified
    ///     typename.
    /// </summary>
    /// <param name="valueToResolve">The value to resolve to a type.</param>
    protected virtual IEnumerable<string> ResolveValues(string? valueToResolve)
    {
        ArgumentNullException.ThrowIfNull(valueToResolve);

        // Locking the concurrent dictionary keeps a miss from resolving the same name twice and
        // keeps the lookup and insert as one step.
        lock (_cache)
        {
            // An empty set is cached on a miss but not treated as a hit, so a failed lookup is
            // retried on every call.
            if (_cache.TryGetValue(valueToResolve, out HashSet<string>? valueInCache) && valueInCache.Count > 0)
            {
                return valueInCache;
            }

            Type? viewType = null;
            string? assemblyName = TypeUtils.GetAssemblyName(valueToResolve);
            string? typeName = TypeUtils.GetTypeName(valueToResolve);

            if (assemblyName == null)
            {
                // A name without an assembly part cannot be resolved by Type.GetType, so nothing
                // is cached for it.
                return [];
            }

            // Conventions are tried in declared order and the first that loads wins, so a type
            // named exactly "[VM]" takes precedence over "[VM]View".
            foreach (string namingConvention in NamingConventions)
            {
                string viewName = ViewModelHelper.ResolveViewByViewModelName(assemblyName, typeName, namingConvention);
                viewType = Type.GetType(viewName);
                if (viewType != null)
                {
                    break;
                }

                viewName = TypeUtils.FormatType(assemblyName, viewName);
                viewType = Type.GetType(viewName);
                if (viewType != null)
                {
                    break;
                }
            }

            string? resolvedValue = viewType != null
                ? TypeUtils.GetTypeNameWithAssembly(viewType.AssemblyQualifiedName ?? string.Empty)
                : null;

            _logger.LogDebug("Resolved type '{0}' for type '{1}'", resolvedValue, valueToResolve);

            HashSet<string> values = [];

            if (resolvedValue != null)
            {
                values.Add(resolvedValue);
            }

            // TryAdd does not replace an existing empty set left by an earlier miss; later
            // Register calls fill that same set.
            _cache.TryAdd(valueToResolve, values);
            return values;
        }
    }

    /// <inheritdoc />
    public void Register(Type viewModelType, Type viewType)
    {
        ArgumentNullException.ThrowIfNull(viewModelType);
        ArgumentNullException.ThrowIfNull(viewType);

        string viewModelTypeName = TypeUtils.GetTypeNameWithAssembly(viewModelType.AssemblyQualifiedName ?? string.Empty);
        string viewTypeName = TypeUtils.GetTypeNameWithAssembly(viewType.AssemblyQualifiedName ?? string.Empty);
        AddItemToCache(viewModelTypeName, viewTypeName);
    }

    /// <summary>
    ///     Adds a type to the internal lookup type cache.
    /// </summary>
    /// <param name="valueToResolve">The value to resolve, typically the type name of the ViewModel.</param>
    /// <param name="resolvedValue">The value to resolve too, typically the type name of the View.</param>
    protected void AddItemToCache(string valueToResolve, string resolvedValue)
    {
        ArgumentNullException.ThrowIfNull(valueToResolve);
        ArgumentNullException.ThrowIfNull(resolvedValue);

        // Runs outside the lock that ResolveValues holds, and the HashSet itself is not
        // thread-safe.
        if (!_cache.TryGetValue(valueToResolve, out HashSet<string>? set))
        {
            set = [];
            _cache[valueToResolve] = set;
        }

        set.Add(resolvedValue);
    }

    /// <summary>
    ///     Tries to create a <see cref="Type" /> instance from given <paramref name="fullTypeName" />.
    /// </summary>
    /// <param name="fullTypeName">The string representation, i.e. the full name of the type.</param>
    /// <returns>
    ///     An non-null instance when the resolving was successful, <c>null</c> otherwise.
    /// </returns>
    protected static Type? GetTypeFromString(string? fullTypeName)
    {
        // Type.GetType returns null rather than throwing when the type is not found.
        if (!string.IsNullOrEmpty(fullTypeName))
        {
            return Type.GetType(fullTypeName);
        }

        return default;
    }
}
