/*
 * Keeps one DynamicProxy per component id in a thread-safe dictionary. Proxies are created on the
 * first GetOrCreate and stay until Remove or Clear.
 */
using System;
using System.Collections.Concurrent;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Repository.Model;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Shared cache of <see cref="DynamicProxy{T}"/> instances indexed by component id.
/// Proxies are built lazily on first access.
/// </summary>
public sealed class ComponentProxyCache : IComponentProxyCache
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Keys compare without regard to case, so ids that differ only in case share one proxy.
    /// </summary>
    private readonly ConcurrentDictionary<string, DynamicProxy<SqlComponent>> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public int Count => _cache.Count;

    /// <inheritdoc />
    public DynamicProxy<SqlComponent> GetOrCreate(SqlComponent component)
    {
        ArgumentNullException.ThrowIfNull(component);
        // If the id is already cached, the passed component is ignored and the existing proxy is
        // returned, even if it wraps another instance. Under contention the factory may run more
        // than once, but only one proxy is stored.
        return _cache.GetOrAdd(component.Id, _ => new DynamicProxy<SqlComponent>(component));
    }

    /// <inheritdoc />
    public DynamicProxy<SqlComponent>? TryGet(string componentId)
    {
        // Returns null for an unknown id.
        return _cache.TryGetValue(componentId, out var proxy) ? proxy : null;
    }

    /// <inheritdoc />
    public void Remove(string componentId)
    {
        // Removing an unknown id does nothing.
        _cache.TryRemove(componentId, out _);
    }

    /// <inheritdoc />
    public void Clear()
    {
        // The count is read before clearing, so proxies added concurrently may make the logged
        // number inexact.
        var previousCount = _cache.Count;
        _cache.Clear();
        _logger.LogInformation("Component proxy cache cleared ({Count} proxies evicted)", previousCount);
    }
}
