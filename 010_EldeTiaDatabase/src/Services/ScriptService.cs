/*
 * Picks a scripter for a template by the session's vendor and caches it under the session's
 * connection name and the template's identity. GetScript reads the concurrent cache first and
 * builds through CreateUncachedScript only on a miss. CreateUncachedScript and
 * CreateComponentScript always build a fresh scripter. ClearCache drops every entry, or only those
 * of one connection name, after which the next GetScript builds again.
 */
using System.Collections.Concurrent;
using EldeTia.Common;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Templates;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Services;

/// <summary>
/// Hands out the scripter of a template for a session's vendor, one per connection name and
/// template file, kept until the cache is cleared.
/// </summary>
public sealed class ScriptService : IScriptService
{
    private readonly IDatabaseModelService _databaseModelService;
    private readonly IMicrosoftScriptingProvider _microsoftScriptingProvider;
    private readonly IOracleScriptingProvider _oracleScriptingProvider;
    /// <summary>
    /// Keyed by connection name and template identity; a null connection name is stored as empty,
    /// so ClearCache("") also drops the entries made with no connection name.
    /// </summary>
    private readonly ConcurrentDictionary<(string Connection, string Template), IScript> _scripts = new();

    public ScriptService(
        IDatabaseModelService databaseModelService,
        IMicrosoftScriptingProvider microsoftScriptingProvider,
        IOracleScriptingProvider oracleScriptingProvider)
    {
        _databaseModelService = databaseModelService;
        _microsoftScriptingProvider = microsoftScriptingProvider;
        _oracleScriptingProvider = oracleScriptingProvider;
    }

    /// <summary>Nothing is loaded ahead of a request.</summary>
    public bool IsPreloading => false;

    public int CachedScriptCount => _scripts.Count;

    public IScript GetScript(IDatabaseSession session, IEldeTiaTemplate templateComponent)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(templateComponent);

        // The template is identified by its full file name, falling back to its component id and
        // then its name, so two templates with the same full file name share one cached scripter.
        var key = (session.ConnectionName ?? string.Empty, templateComponent.FullFileName ?? templateComponent.ComponentId ?? templateComponent.Name);

        if (_scripts.TryGetValue(key, out var cached))
            return cached;

        // A template no provider scripts is not cached, so it is asked again next time.
        var script = CreateUncachedScript(session, templateComponent);

        // GetOrAdd keeps whichever scripter reached the cache first, so under a race the one just
        // built may be dropped in favour of another thread's.
        return script == null ? null : _scripts.GetOrAdd(key, script);
    }

    [Obsolete("Use GetScript instead for cached access")]
    public IScript CreateComponentScript(IDatabaseSession session, IEldeTiaTemplate templateComponent) =>
        CreateUncachedScript(session, templateComponent);

    public IScript CreateUncachedScript(IDatabaseSession session, IEldeTiaTemplate templateComponent)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(templateComponent);

        // Only the Oracle vendor goes to the Oracle provider; every other vendor is scripted by
        // the Microsoft provider.
        IScriptingProvider provider = session.DatabaseVendor == DatabaseVendor.Oracle
            ? _oracleScriptingProvider
            : _microsoftScriptingProvider;

        if (provider == null)
            throw new InvalidOperationException($"No scripting provider is registered for {session.DatabaseVendor}");

        return templateComponent switch
        {
            DataTemplate dataTemplate => provider.CreateDataScriptor(dataTemplate, _databaseModelService),
            ObjectTemplate objectTemplate => provider.CreateObjectScriptor(objectTemplate),
            _ => null
        };
    }

    public void ClearCache(string? connectionName = null)
    {
        if (connectionName == null)
        {
            _scripts.Clear();
            return;
        }

        foreach (var key in _scripts.Keys.Where(k => string.Equals(k.Connection, connectionName, StringComparison.Ordinal)))
            _scripts.TryRemove(key, out _);
    }
}
