using System.Collections.Concurrent;
using System.Globalization;
using System.Net;

namespace EldeTia.SqlServer;

/// <summary>
/// Derives a server's MSSQLSvc SPN (<c>MSSQLSvc/fqdn:port</c>) from the UI's typed server name. The port is the one named in the
/// data source, else 1433 when no instance is named, else the SQL Browser's (1434/UDP) report for the named instance.
/// </summary>
/// <remarks>
/// Null for a blank data source, a machine-relative alias or LocalDB instance, a host that cannot be qualified, or a named instance
/// whose port the browser does not report.
/// </remarks>
internal static class SqlServerSpnResolver
{
	private const int DefaultSqlPort = 1433;

	private static readonly TimeSpan BrowserTimeout = TimeSpan.FromSeconds(2);

	private static readonly ISpnDnsResolver DefaultDns = new SpnDnsResolver();

	/// <summary>Resolved SPNs are cached for a few minutes; failures are retried after a short TTL.</summary>
	private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

	private static readonly TimeSpan FailureCacheTtl = TimeSpan.FromSeconds(15);

	/// <summary>
	/// Expiry is an absolute Environment.TickCount64 value, so wall-clock changes do not affect it.
	/// Keys are compared ignoring case but not trimmed, so " db" and "db" are cached separately.
	/// </summary>
	private static readonly ConcurrentDictionary<string, (long ExpiresAtMs, string? Spn)> Cache = new(StringComparer.OrdinalIgnoreCase);

	public static string? TryResolveServerSpn(string? dataSource)
	{
		return TryResolveServerSpnCached(dataSource, static ds => TryResolveServerSpn(ds, DefaultDns, (host, instance) =>
			SqlBrowserPortResolver.TryGetInstanceTcpPort(host, instance, BrowserTimeout)), CacheTtl, FailureCacheTtl);
	}

	internal static string? TryResolveServerSpnCached(string? dataSource, Func<string?, string?> resolve, TimeSpan successTtl, TimeSpan failureTtl)
	{
		if (string.IsNullOrWhiteSpace(dataSource))
			return null;

		// Expired entries are never removed, only overwritten by the next resolve of the same key.
		if (Cache.TryGetValue(dataSource, out var hit) && Environment.TickCount64 < hit.ExpiresAtMs)
			return hit.Spn;

		string? spn = resolve(dataSource);
		// A miss is retried after the short TTL. For example, a success at tick 1,000,000 ms stays
		// valid until tick 1,300,000.
		var ttl = spn is null ? failureTtl : successTtl;

		// Benign last-writer race: two threads may resolve the cold key concurrently, but both compute valid equivalent values.
		Cache[dataSource] = (Environment.TickCount64 + (long) ttl.TotalMilliseconds, spn);
		return spn;
	}

	/// <summary>No browser probe: a named instance without an explicit port yields no SPN.</summary>
	internal static string? TryResolveServerSpn(string dataSource, ISpnDnsResolver dns)
	{
		// The null-returning probe sends nothing on the network.
		return TryResolveServerSpn(dataSource, dns, static (_, _) => null);
	}

	internal static string? TryResolveServerSpn(string dataSource, ISpnDnsResolver dns, Func<string, string, int?> instancePortResolver)
	{
		ArgumentNullException.ThrowIfNull(dns);
		ArgumentNullException.ThrowIfNull(instancePortResolver);

		if (ParseDataSource(dataSource) is not { } target)
			return null;

		string? fqdn = ResolveFqdn(target.Host, dns);
		// Without a dotted name no SPN is built; a short or unqualified host is never used.
		if (string.IsNullOrWhiteSpace(fqdn))
			return null;

		// An explicit port in the name wins; without an instance the default port applies; a named instance is looked up through the
		// browser, and an unreadable report yields no SPN rather than one naming the wrong port.
		int port;
		if (target.Port is not null)
			port = target.Port.Value;
		else if (target.Instance is null)
			port = DefaultSqlPort;
		else if (instancePortResolver(fqdn, target.Instance) is { } instancePort)
			port = instancePort;
		else
			return null;

		// Invariant culture keeps the port free of group separators, e.g.
		// MSSQLSvc/db.corp.local:1433.
		return "MSSQLSvc/" + fqdn + ":" + port.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Splits a data source into host, port, and instance. Null when it is blank or names no host a lookup could qualify: the
	/// machine-relative local aliases (., localhost, (local)) and LocalDB.
	/// </summary>
	internal static SqlTarget? ParseDataSource(string? dataSource)
	{
		if (string.IsNullOrWhiteSpace(dataSource))
			return null;

		string value = dataSource.Trim();

		// A known protocol prefix (tcp, np, lpc, admin) is stripped.
		int colon = value.IndexOf(':');
		// Only the first colon is examined, and a leading colon is no prefix. An unknown prefix
		// stays in the value, so a bracketed IPv6 literal such as [::1] passes through intact.
		if (colon > 0)
		{
			string protocol = value[..colon].Trim();
			if (protocol.Equals("tcp", StringComparison.OrdinalIgnoreCase)
				|| protocol.Equals("np", StringComparison.OrdinalIgnoreCase)
				|| protocol.Equals("lpc", StringComparison.OrdinalIgnoreCase)
				|| protocol.Equals("admin", StringComparison.OrdinalIgnoreCase))
				value = value[(colon + 1)..].Trim();
		}

		if (value.Length == 0)
			return null;

		int? explicitPort = null;
		int comma = value.IndexOf(',');
		// The port is cut off before the instance, so srv\inst,1500 gives port 1500 and instance
		// inst. An unparseable or out-of-range port is dropped, leaving the default or browser
		// lookup to apply.
		if (comma >= 0)
		{
			string portText = value[(comma + 1)..].Trim();
			value = value[..comma].Trim();
			if (int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedPort) && parsedPort is > 0 and <= 65535)
				explicitPort = parsedPort;
		}

		string? instance = null;
		int backslash = value.IndexOf('\\');
		if (backslash >= 0)
		{
			string name = value[(backslash + 1)..].Trim();
			value = value[..backslash].Trim();
			// A trailing backslash with no name (srv\) is treated as the default instance.
			if (name.Length > 0)
				instance = name;
		}

		string host = value;
		if (host.Length == 0 || IsLocalAlias(host))
			return null;

		return new(host, explicitPort, instance);
	}

	/// <summary>A host with no canonical answer: a machine-relative alias, or a LocalDB instance.</summary>
	private static bool IsLocalAlias(string host) =>
		host == "."
		|| host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
		|| host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
		|| host.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Canonical FQDN of <paramref name="host"/>: for an IP literal only its reverse lookup; otherwise the dotted DNS canonical name,
	/// else the host as written when dotted, else <see cref="ISpnDnsResolver.QualifyShortName"/>'s dotted name. Null when no dotted
	/// name results.
	/// </summary>
	internal static string? ResolveFqdn(string host, ISpnDnsResolver dns)
	{
		// A bracketed IPv6 literal is unwrapped before parsing.
		string literal = host.Length >= 2 && host[0] == LiteralBracket && host[^1] == RightLiteralBracket
			? host[1..^1]
			: host;
		// An IP literal gets no forward lookup and no as-written fallback. Only a dotted reverse
		// name is accepted, so an unmapped address yields no SPN.
		if (IPAddress.TryParse(literal, out _))
		{
			string? reversed = dns.ReverseResolve(literal);
			return reversed is not null && reversed.Contains('.') ? reversed : null;
		}

		string? canonical = dns.ResolveCanonical(host);
		if (canonical is not null && canonical.Contains('.'))
			return canonical;

		// A dotted host is taken as written when DNS gave no different canonical name, without
		// confirming that it resolves.
		if (host.Contains('.'))
			return host;

		string? qualified = dns.QualifyShortName(host);
		return qualified is not null && qualified.Contains('.') ? qualified : null;
	}

	private const char LiteralBracket = '[';

	private const char RightLiteralBracket = ']';

	/// <summary>A parsed data source: host, explicit port and instance name.</summary>
	internal readonly record struct SqlTarget(string Host, int? Port, string? Instance);
}
