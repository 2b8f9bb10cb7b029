using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Templates;

namespace EldeTia.Database.Services.Interfaces
{
    /// <summary>
    /// ClearCache drops cached scripts, either all of them or one connection name's. After a table
    /// schema change, clearing is how a later GetScript is made to build a fresh script instead of
    /// returning the cached one.
    /// </summary>
    public interface IScriptService
    {
        /// <summary>
        /// Gets a cached script if available, otherwise creates a new one.
        /// Thread-safe singleton access pattern.
        /// </summary>
        IScript GetScript(IDatabaseSession session, IEldeTiaTemplate templateComponent);

        /// <summary>
        /// [Obsolete] Use GetScript instead for cached access.
        /// </summary>
        [Obsolete("Use GetScript instead for cached access")]
        IScript CreateComponentScript(IDatabaseSession session, IEldeTiaTemplate templateComponent);

        /// <summary>
        /// Creates a new script without caching. Used internally and for testing.
        /// </summary>
        IScript CreateUncachedScript(IDatabaseSession session, IEldeTiaTemplate templateComponent);

        /// <summary>
        /// Clears cached scripts. If connectionName specified, only clears that connection's cache.
        /// </summary>
        void ClearCache(string? connectionName = null);

        /// <summary>
        /// Gets whether preloading is currently in progress.
        /// </summary>
        bool IsPreloading { get; }

        /// <summary>
        /// Gets the number of cached scripts.
        /// </summary>
        int CachedScriptCount { get; }
    }

}
