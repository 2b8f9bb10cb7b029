using System.Linq;
using System.Net;
using DnsClient;
using DnsClient.Protocol;

namespace EldeTia.SqlServer;

/// <summary>Live resolution backing <see cref="SqlServerSpnResolver"/>: canonical names through DnsClient, qualification and reverse lookups through the OS.</summary>
internal sealed class SpnDnsResolver : ISpnDnsResolver
{
	// DnsClient with its default options.
	private readonly LookupClient _lookup = new();

	public string? ResolveCanonical(string host)
	{
		try
		{
			IDnsQueryResponse response = _lookup.Query(host, QueryType.A);
			// An error response counts as no canonical name, so the caller falls back rather than
			// failing.
			if (response.HasError)
				return null;

			// The A record's owner name is the end of any CNAME chain the server followed.
			ARecord? a = response.Answers.ARecords().FirstOrDefault();
			if (a is not null)
				return Differs(a.DomainName.Value, host);

			// Without an A record in the answer, the last alias of the CNAME chain names the canonical host.
			CNameRecord? cname = response.Answers.CnameRecords().LastOrDefault();
			return cname is not null ? Differs(cname.CanonicalName.Value, host) : null;
		}
		catch (DnsResponseException)
		{
			return null;
		}
	}

	public string? QualifyShortName(string host) => Lookup(host);

	public string? ReverseResolve(string ipLiteral) => Lookup(ipLiteral);

	private static string? Differs(string canonical, string host)
	{
		string name = canonical.TrimEnd('.');
		// A canonical name equal to the host, ignoring case and a trailing dot, yields null. For
		// example, "db.corp." against "DB.corp" lets the caller's own fallback decide.
		return name.Length > 0 && !name.Equals(host.TrimEnd('.'), StringComparison.OrdinalIgnoreCase) ? name : null;
	}

	/// <summary>The OS resolver's host name for <paramref name="hostOrIp"/>; only a dotted name counts.</summary>
	private static string? Lookup(string hostOrIp)
	{
		try
		{
			string name = Dns.GetHostEntry(hostOrIp).HostName;
			// A single-label result is rejected, so no SPN is built on an unqualified name.
			return name.Contains('.') ? name : null;
		}
		catch (System.Net.Sockets.SocketException)
		{
			return null;
		}
		catch (ArgumentException)
		{
			return null;
		}
	}
}
