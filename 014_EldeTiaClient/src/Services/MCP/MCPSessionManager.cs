using System.Collections.Concurrent;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.Foundation.Database.Interfaces;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;

namespace EldeTia.Client.Services.MCP;

/// <summary>
/// Thread-safe cache of database sessions, keyed by the user's bare connection alias.
/// </summary>
/// <remarks>
/// Callers reference a configured connection by its single bare key (the same alias
/// shown in the connection selector), so no username or password ever crosses the
/// MCP boundary.
/// <para/>
/// Each alias is resolved to its stored <c>(vendor, encrypted connection string)</c>
/// from the configured settings and opened on first use (see
/// <see cref="CreateSession"/>). Sessions stay open for reuse until
/// <see cref="Dispose"/> closes them.
/// </remarks>
public sealed class MCPSessionManager : IDisposable
{
	private const string ApplicationName = "EldeTia MCP";

	private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
	private readonly IDatabaseService _databaseService;
	private readonly IWorkspaceUserSettingsService _workspaceUserSettingsService;

	// Keyed case-insensitively by the bare connection alias. Each entry is a Lazy so
	// creation happens exactly once per alias, and never under the dictionary's internal
	// lock. ExecutionAndPublication makes the Lazy itself concurrency-safe, so concurrent
	// GetOrAdd callers all receive the same session. Sessions stay open for reuse.
	private readonly ConcurrentDictionary<string, Lazy<IDatabaseSession>> _sessions =
		new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Creates a new <see cref="MCPSessionManager"/>.
	/// </summary>
	/// <param name="databaseService">
	/// Source of the configured connections and their encrypted connection strings.
	/// </param>
	/// <param name="workspaceUserSettingsService">
	/// Source of the active workspace settings.
	/// </param>
	public MCPSessionManager(
		IDatabaseService databaseService,
		IWorkspaceUserSettingsService workspaceUserSettingsService)
	{
		_databaseService = databaseService;
		_workspaceUserSettingsService = workspaceUserSettingsService;
	}

	/// <summary>
	/// The database vendor bound to the currently active EldeTia workspace, or the last
	/// used vendor when no workspace vendor is set.
	/// </summary>
	/// <remarks>
	/// A workspace targets a single vendor, so this scopes connection discovery and default
	/// routing to it. Explicit selection still spans vendors via each connection's own type.
	/// </remarks>
	public DatabaseVendor? WorkspaceVendor
	{
		get
		{
			var vendor = _workspaceUserSettingsService?.Settings?.AutoConnect?.DatabaseVendor;
			return vendor ?? _databaseService.DatabaseSettings.LastVendor;
		}
	}

	/// <summary>
	/// Returns a cached session for the named connection, creating one on first use.
	/// </summary>
	/// <param name="name">
	/// The alias of a configured connection, as shown in the connection selector
	/// (e.g. <c>db-connection</c>).
	/// </param>
	public IDatabaseSession RequireSession(string name)
	{
		// A blank or whitespace alias is rejected before any lookup, so the empty string never
		// becomes a cache key; the error lists up to ten distinct aliases, sorted
		// case-insensitively.
		if (string.IsNullOrWhiteSpace(name))
		{
			var suggestions = _databaseService.DatabaseSettings.DatabaseVendorSettings
				.SelectMany(v => v.DatabaseConnections)
				.Select(c => c.Key)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
				.ToList();
			if (suggestions.Count == 0)
			{
				throw new McpException(
					"The 'connection' parameter is required, and no database connections are configured. " +
					"Ask the user to add one in EldeTia.");
			}

			// With 13 aliases this prints the first 10 followed by ", …and 3 more", which keeps
			// the error message bounded.
			var list = suggestions.Count <= 10
				? string.Join(", ", suggestions)
				: $"{string.Join(", ", suggestions.Take(10))}, …and {suggestions.Count - 10} more";

			throw new McpException(
				$"The 'connection' parameter is required. Use list_saved_connections to discover " +
				$"names. Available: {list}");
		}

		return OpenOrReuseSession(name).Session;
	}

	// Resolves, reuses or creates the session for a connection and reports the vendor and
	// whether it was already open.
	//
	// Creation is funneled through a per-alias Lazy so connection opening is serialized
	// per alias (no duplicate sessions for the same alias) without serializing unrelated
	// connections behind a global lock.
	private (IDatabaseSession Session, DatabaseVendor Vendor, bool WasCached) OpenOrReuseSession(string name)
	{
		// Resolving first means an unknown alias throws with suggestions before anything is added
		// to the cache; the vendor reported comes from this lookup, not from the session.
		var (resolved, _) = FindSavedConnection(name);

		// This is read before GetOrAdd, so it is only a hint: a concurrent caller can add the
		// entry in between, and an entry whose creation is still running or later faults also
		// counts as cached.
		var wasCached = _sessions.ContainsKey(name);

		// Only the creating caller invokes the factory. Callers that lose the GetOrAdd race
		// receive the winner's existing Lazy instead of constructing a second session, so
		// the factory is called at most once per alias.
		var lazy = _sessions.GetOrAdd(name, n => new Lazy<IDatabaseSession>(() => CreateSession(n),
			LazyThreadSafetyMode.ExecutionAndPublication));

		IDatabaseSession session;
		try
		{
			// Every caller waiting on the same Lazy observes the same exception if the factory
			// throws.
			session = lazy.Value;
		}
		catch
		{
			// Creation failed: drop the faulted Lazy so the next lookup retries a fresh
			// creation instead of rethrowing the cached fault, then rethrow unchanged.
			_sessions.TryRemove(name, out _);
			throw;
		}

		return (session, resolved.DatabaseVendor, wasCached);
	}

	/// <summary>
	/// Creates and tests a session for the named connection. Called at most once per
	/// alias by the per-alias <see cref="Lazy{T}"/>, so it never runs concurrently
	/// with itself for the same alias.
	/// </summary>
	private IDatabaseSession CreateSession(string name)
	{
		// The alias is resolved again here because the factory only receives the key; if settings
		// changed since the caller's lookup, this result wins.
		var (vendorSettings, connectionString) = FindSavedConnection(name);
		var encryptedValue = connectionString.Value;

		IDatabaseSession session;
		if (vendorSettings.DatabaseVendor == DatabaseVendor.Microsoft)
		{
			var msConn = new SqlServer.MicrosoftConnectionString { ConnectionString = encryptedValue };
			session = DatabaseSessionFactory.CreateMicrosoftSession(msConn, ApplicationName);
		}
		else if (vendorSettings.DatabaseVendor == DatabaseVendor.Oracle)
		{
			var oraConn = new Oracle.OracleConnectionString { ConnectionString = encryptedValue };
			session = DatabaseSessionFactory.CreateOracleSession(oraConn, ApplicationName);
		}
		else
		{
			throw new McpException($"Unsupported database vendor: {vendorSettings.DatabaseVendor}");
		}

		try
		{
			// Testing before returning means a broken connection never reaches the cache: the
			// failure propagates out of the Lazy and the caller evicts it.
			session.TestConnection();
		}
		catch (Exception e)
		{
			// The half-opened session is closed here because it never reaches the cache, so
			// Dispose will not see it.
			session.Close();
			// Only the message of the original exception is carried over; the inner exception and
			// its stack are not attached.
			throw new McpException($"Failed to connect to '{name}': {e.Message}");
		}

		_logger.LogInformation("MCP cached session for '{Name}' ({Vendor})", name,
			vendorSettings.DatabaseVendor);
		return session;
	}

	/// <summary>
	/// Returns metadata for all saved database connections, most recently used first.
	/// </summary>
	public List<ConnectionInfo> ListSavedConnections()
	{
		var results = new List<ConnectionInfo>();
		var wsVendor = WorkspaceVendor;

		foreach (var vendorSettings in _databaseService.DatabaseSettings.DatabaseVendorSettings)
		{
			// Scope to the active workspace's vendor; explicit selection spans vendors.
			if (wsVendor is { } vendor && vendorSettings.DatabaseVendor != vendor)
			{
				continue;
			}

			foreach (var conn in vendorSettings.DatabaseConnections)
			{
				results.Add(new ConnectionInfo
				{
					Name = conn.Key,
					Vendor = vendorSettings.DatabaseVendor,
					LastUsed = conn.LastUsed == default ? null : conn.LastUsed,
					ConnectionSummary = GetConnectionSummary(
						vendorSettings.DatabaseVendor, conn.Value),
				});
			}
		}

		// Most recently used first; connections never opened fall to the end.
		return results.OrderByDescending(c => c.LastUsed).ToList();
	}

	// Locates the connection under its bare alias across the configured vendors.
	private (DatabaseVendorSettings VendorSettings, DatabaseConnectionString Connection)
		FindSavedConnection(string name)
	{
		var matches = new List<(DatabaseVendorSettings, DatabaseConnectionString)>();
		foreach (var vendorSettings in _databaseService.DatabaseSettings.DatabaseVendorSettings)
		{
			// Only the first match per vendor is taken, so duplicate aliases within a single
			// vendor resolve to the earlier entry.
			var connection = vendorSettings.DatabaseConnections
				.FirstOrDefault(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase));
			if (connection is not null)
			{
				matches.Add((vendorSettings, connection));
			}
		}

		if (matches.Count == 0)
		{
			// Nothing matched: list what's actually available so the caller can retry
			// with a real name instead of guessing.
			var available = _databaseService.DatabaseSettings.DatabaseVendorSettings
				.SelectMany(v => v.DatabaseConnections)
				.Select(c => c.Key)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
				.ToList();
			if (available.Count == 0)
			{
				throw new McpException(
					$"Connection '{name}' not found — no database connections are configured. " +
					$"Ask the user to add one in EldeTia.");
			}

			// A case/partial mismatch against the (distinct) names is the most common cause.
			var suggestion = available.FirstOrDefault(a =>
				a.Contains(name, StringComparison.OrdinalIgnoreCase)
				|| name.Contains(a, StringComparison.OrdinalIgnoreCase));
			var hint = suggestion is null ? string.Empty : $" Did you mean '{suggestion}'?";

			var list = available.Count <= 10
				? string.Join(", ", available)
				: $"{string.Join(", ", available.Take(10))}, …and {available.Count - 10} more";

			throw new McpException($"Connection '{name}' not found.{hint} Available: {list}");
		}

		if (matches.Count == 1)
		{
			return matches[0];
		}

		// A duplicate alias spans vendors — prefer the active workspace's vendor so
		// routing is deterministic.
		var wsVendor = WorkspaceVendor;
		// With no workspace vendor, or none among the matches, the first vendor in settings order
		// is used.
		if (wsVendor is not null)
		{
			var preferred = matches.FirstOrDefault(m => m.Item1.DatabaseVendor == wsVendor);
			// A default tuple has a null connection, which is how "no preferred match" is detected
			// here.
			if (preferred.Item2 is not null)
			{
				return preferred;
			}
		}

		return matches[0];
	}

	// Best-effort summary extraction for display only — never throws, returns null on failure.
	private static string? GetConnectionSummary(DatabaseVendor vendor, string encryptedValue)
	{
		try
		{
			if (vendor == DatabaseVendor.Microsoft)
			{
				var ms = new SqlServer.MicrosoftConnectionString { ConnectionString = encryptedValue };
				return $"{ms.DataSourceName}/{ms.DatabaseName}";
			}

			if (vendor == DatabaseVendor.Oracle)
			{
				var ora = new Oracle.OracleConnectionString { ConnectionString = encryptedValue };
				return ora.ConnectionName;
			}
		}
		catch
		{
			// Summary is cosmetic — never fail discovery because of it.
		}

		return null;
	}

	/// <summary>
	/// Closes and removes every cached session.
	/// </summary>
	public void Dispose()
	{
		// Only materialized Lazys have a session to close — an alias whose creation faulted or
		// was never requested must not trigger a throw-and-retry during shutdown.
		foreach (var entry in _sessions.ToArray())
		{
			if (!entry.Value.IsValueCreated)
			{
				continue;
			}

			try
			{
				entry.Value.Value.Close();
			}
			catch (Exception e)
			{
				_logger.LogWarning(e, "Error closing MCP session '{Name}'", entry.Key);
			}
		}

		// Clearing after closing lets a later RequireSession open fresh sessions instead of
		// returning closed ones.
		_sessions.Clear();
	}
}
