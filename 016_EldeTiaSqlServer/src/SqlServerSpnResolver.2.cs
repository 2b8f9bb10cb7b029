using System.Collections.Concurrent;
using System.Globalization;
using System.Net;

namespace EldeTia.SqlServer;

/// <summary>
/// Resolution of the <c>MSSQLSvc</c> SPN a SQL Server target is expected at. A named-instance target
/// <c>HOST\INSTANCE</c> answers at the instance's dynamic TCP port, which is only known through the SQL
/// Browser (UDP/1434, resolved by <see cref="SqlBrowserPortResolver"/>). A target with an explicit port
/// (<c>HOST,PORT</c>) or a plain default-instance <c>HOST</c> (port 1433) resolves without the Browser.
/// Local aliases (<c>.</c>, <c>localhost</c>, <c>(local)</c>, LocalDB) yield no SPN. A named instance never
/// falls back to 1433: without a Browser-answered port there is no SPN.
/// </summary>
internal static class SqlServerSpnResolver
{
    private const int DefaultSqlPort = 1433;

    /// <summary>Hard, short timeout for the SQL Browser round trip.</summary>
    private static readonly TimeSpan BrowserTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Production DNS seam, used by the cached convenience overload.</summary>
    private static readonly ISpnDnsResolver DefaultDns = new SpnDnsResolver();

    /// <summary>Cache lifetime for a fully resolved SPN. The cache key is folded OrdinalIgnoreCase.</summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    /// <summary>Failure lifetime: DNS hiccup, Browser silence, unparseable source — re-resolve soon, so a host
    /// rename or a transient outage self-heals instead of sticking for a full success TTL.</summary>
    private static readonly TimeSpan FailureCacheTtl = TimeSpan.FromSeconds(15);

    /// <summary>source → (expiry tick, SPN-or-null).</summary>
    private static readonly ConcurrentDictionary<string, (long ExpiresAt, string? Strategy)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The <c>MSSQLSvc</c> service name the server is expected at for <paramref name="dataSource"/>, with
    /// the FQDN host; <c>null</c> when the source is not a resolvable SQL source (blank, a local alias, a host
    /// without a dotted name, a named instance whose Browser-answered port is unknown). Resolved at most
    /// once per <see cref="CacheTtl"/>/<see cref="FailureCacheTtl"/> window — the DNS + UDP exchange is too
    /// costly to repeat on every call.
    /// </summary>
    public static string? TryResolveServerSpn(string dataSource)
    {
        // The lambda passes the parsed host's FQDN and instance to the Browser call, with a fixed
        // 2-second timeout.
        return TryResolveServerSpnCached(dataSource, ds => TryResolveServerSpn(ds, DefaultDns, (host, instance) =>
            SqlBrowserPortResolver.TryGetInstanceTcpPort(host, instance, BrowserTimeout)), CacheTtl, FailureCacheTtl);
    }

    /// <summary>Cache engine behind <see cref="TryResolveServerSpn(string)"/>: <paramref name="resolve"/> is the
    /// uncached resolver, with the success / failure lifetimes injectable for deterministic tests.</summary>
    internal static string? TryResolveServerSpnCached(string dataSource, Func<string, string?> resolve,
        TimeSpan successTtl, TimeSpan failureTtl)
    {
        if (string.IsNullOrWhiteSpace(dataSource)) return null;
        // Environment.TickCount64 is monotonic, so changes to the wall clock do not extend or
        // shorten cached entries. Keys are the raw source text, so "srv" and "tcp:srv" are cached
        // apart.
        if (Cache.TryGetValue(dataSource, out var hit) && Environment.TickCount64 < hit.ExpiresAt)
            return hit.Strategy;
        // Concurrent misses may both resolve, and the last write wins; entries are never evicted,
        // only overwritten.
        var strategy = resolve(dataSource);
        // Null results use the short failure TTL, 15 s by default, and SPNs use 5 minutes, so an
        // outage clears quickly.
        var ttl = strategy is null ? failureTtl : successTtl;
        Cache[dataSource] = (Environment.TickCount64 + (long)ttl.TotalMilliseconds, strategy);
        return strategy;
    }

    /// <summary>Resolution without the SQL Browser: a named instance without an explicit port yields null.</summary>
    internal static string? TryResolveServerSpn(string dataSource, ISpnDnsResolver dns)
        => TryResolveServerSpn(dataSource, dns, (_, _) => null);

    /// <summary>
    /// Parses <paramref name="dataSource"/> with <see cref="ParseDataSource"/>, resolves its host to an FQDN and
    /// builds <c>MSSQLSvc/FQDN:PORT</c>. <paramref name="instancePortResolver"/> resolves a named instance's
    /// port and is only consulted when that port is actually needed.
    /// </summary>
    internal static string? TryResolveServerSpn(string dataSource, ISpnDnsResolver dns,
        Func<string, string, int?> instancePortResolver)
    {
        ArgumentNullException.ThrowIfNull(dns);
        ArgumentNullException.ThrowIfNull(instancePortResolver);
        SqlTarget target;
        if (ParseDataSource(dataSource) is { } parsed)
            target = parsed;
        else
            return null;
        var fqdn = ResolveFqdn(target.Host, dns);
        if (string.IsNullOrWhiteSpace(fqdn)) return null;
        // An explicit port always wins; the Browser is consulted only for a named instance without
        // one, and is sent the FQDN. For example "db\\INST" gives MSSQLSvc/db.corp.local:<browser
        // port>.
        var port = target.Port ?? (target.Instance is null
            ? DefaultSqlPort : instancePortResolver(fqdn, target.Instance));
        return port is null ? null : $"MSSQLSvc/{fqdn}:{port.Value.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Splits a data source into host, optional port (<c>,PORT</c>) and optional instance (<c>\INSTANCE</c>),
    /// after dropping a <c>tcp:</c>/<c>np:</c>/<c>lpc:</c>/<c>admin:</c> prefix. <c>null</c> for a blank source,
    /// an empty host or a local alias.
    /// </summary>
    internal static SqlTarget? ParseDataSource(string dataSource)
    {
        if (string.IsNullOrWhiteSpace(dataSource)) return null;
        var rest = dataSource.Trim();
        var colon = rest.IndexOf(':');
        // Only a known protocol prefix is removed, and colon > 0 keeps a leading colon from being
        // treated as a prefix. Other colons, such as in an IPv6 literal, are left alone.
        if (colon > 0)
        {
            var prefix = rest[..colon].Trim();
            if (prefix.Equals("tcp", StringComparison.OrdinalIgnoreCase)
                || prefix.Equals("np", StringComparison.OrdinalIgnoreCase)
                || prefix.Equals("lpc", StringComparison.OrdinalIgnoreCase)
                || prefix.Equals("admin", StringComparison.OrdinalIgnoreCase))
            {
                rest = rest[(colon + 1)..].Trim();
            }
        }

        if (rest.Length == 0) return null;

        int? port = null;
        var comma = rest.IndexOf(',');
        // The comma is split off before the backslash, so "host\\inst,1500" yields port 1500 and
        // instance "inst". A non-numeric or out-of-range port is dropped and treated as if absent.
        if (comma >= 0)
        {
            var portText = rest[(comma + 1)..].Trim();
            rest = rest[..comma].Trim();
            if (int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPort)
                && parsedPort is > 0 and <= 65535)
            {
                port = parsedPort;
            }
        }

        string? instance = null;
        var backslash = rest.IndexOf('\\');
        if (backslash >= 0)
        {
            var instanceName = rest[(backslash + 1)..].Trim();
            rest = rest[..backslash].Trim();
            if (instanceName.Length > 0) instance = instanceName;
        }

        var host = rest;
        // Local aliases are only recognised after prefix, port and instance are stripped, so
        // "(local)\\SQL" and "tcp:.,1433" both yield null.
        if (host.Length == 0 || IsLocalAlias(host)) return null;
        return new SqlTarget(host, port, instance);
    }

    private static bool IsLocalAlias(string host) =>
        host == "."
        || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
        || host.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Canonicalization by forward and reverse resolution: an IP literal (optionally bracketed) is reverse
    /// resolved; a name is canonicalized through DNS, kept when already dotted, or qualified otherwise.
    /// Returns the dotted FQDN the SPN must be built from, or <c>null</c>.
    /// </summary>
    internal static string? ResolveFqdn(string host, ISpnDnsResolver dns)
    {
        // Brackets are removed only for the IP check; a bracketed host that isn't an IP goes to
        // DNS with its brackets.
        var address = host.Length >= 2 && host[0] == '[' && host[^1] == ']' ? host[1..^1] : host;
        if (IPAddress.TryParse(address, out _))
        {
            var reverse = dns.ReverseResolve(address);
            return reverse != null && reverse.Contains('.') ? reverse : null;
        }

        var canonical = dns.ResolveCanonical(host);
        // The DNS canonical name is preferred over a dotted host, so a CNAME alias builds the SPN
        // from the real server name.
        if (canonical != null && canonical.Contains('.')) return canonical;
        if (host.Contains('.')) return host;
        var qualified = dns.QualifyShortName(host);
        return qualified != null && qualified.Contains('.') ? qualified : null;
    }

    /// <summary>A parsed SQL Server target.</summary>
    internal readonly record struct SqlTarget(string Host, int? Port, string? Instance);
}
