using System.Net;
using System.Net.Sockets;

using DnsClient;

namespace EldeTia.SqlServer;

/// <summary>
/// Production <see cref="ISpnDnsResolver"/> over <c>DnsClient.NET</c>'s pure-managed
/// <see cref="LookupClient"/> (A record + CNAME) and plain <c>System.Net.Dns</c> (FQDN qualification and
/// reverse lookup). Stateless; safe to share.
/// </summary>
internal sealed class SpnDnsResolver : ISpnDnsResolver
{
    private readonly LookupClient _lookup = new();

    public string? ResolveCanonical(string host)
    {
        try
        {
            var result = _lookup.Query(host, QueryType.A, QueryClass.IN);
            if (result.HasError)
                return null;

            // An A answer's owner name is the last alias in the chain, which is why it serves as
            // the canonical name.
            var a = result.Answers.ARecords().FirstOrDefault();
            if (a != null)
                return Differs(a.DomainName.Value, host);

            // CNAME records come in chain order, so the last one names the final canonical target.
            var cname = result.Answers.CnameRecords().LastOrDefault();      // terminal canonical owner
            return cname != null ? Differs(cname.CanonicalName.Value, host) : null;
        }
        catch (DnsResponseException)
        {
            return null;
        }
    }

    public string? QualifyShortName(string host) => Lookup(host);

    public string? ReverseResolve(string ipLiteral) => Lookup(ipLiteral);

    /// <summary>Trailing-dot-normalized name, or null when the canonical form is empty or just a case/trailing-dot
    /// variation of <paramref name="host"/>.</summary>
    private static string? Differs(string canonical, string host)
    {
        var name = canonical.TrimEnd('.');
        // A canonical name equal to the host, ignoring case and trailing dots, returns null, so
        // callers fall back to their own qualification. For example "sql01." against "SQL01" gives
        // null.
        return name.Length > 0 && !name.Equals(host.TrimEnd('.'), StringComparison.OrdinalIgnoreCase) ? name : null;
    }

    /// <summary>Forward/reverse lookup of <paramref name="hostOrIp"/> via the OS resolver's FQDN; <c>null</c> on any
    /// failure (NXDOMAIN, malformed literal) or when the resolver returns no dotted name.</summary>
    private static string? Lookup(string hostOrIp)
    {
        try
        {
            var fqdn = Dns.GetHostEntry(hostOrIp).HostName;
            // A single-label name such as "sql01" cannot build a fully qualified SPN, so it is
            // treated as unresolved.
            return fqdn.Contains('.') ? fqdn : null;
        }
        catch (SocketException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
