using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using EldeTia.Common;
using EldeTia.Foundation.Database.Interfaces;
using Microsoft.Data.SqlClient;

namespace EldeTia.SqlServer;

/// <devdoc>
///		<para>Server-side content-hash discovery for the Microsoft.Data.SqlClient (MSSQL) vendor family.</para>
///		<para>One round trip per request: a single <c>SELECT</c> whose <c>FOR XML RAW</c> projection serializes only the criteria
///		columns. The hash matches <see cref="Compute"/>: a <c>&lt;row .../&gt;</c> element, UTF-16 encode, MD5, upper-case hex.</para>
///	</devdoc>
public sealed class MicrosoftHashDiscoveryService : IHashDiscoveryService
{
	/// <devdoc>
	///		<para><inheritdoc/></para>
	///	</devdoc>
	public DatabaseVendor DatabaseVendor => DatabaseVendor.Microsoft;

	/// <devdoc>
	///		<para>Client-side counterpart of the server's <c>FOR XML RAW</c> hash; null when a criterion has no value, a column name that is
	///		not a plain identifier, or a control character in its value.</para>
	///	</devdoc>
	public string? Compute(IReadOnlyList<HashCriterion> criteria)
	{
		// An empty criteria list yields null rather than the hash of a bare "<row/>".
		if (criteria is null || criteria.Count == 0)
			return null;

		StringBuilder element = new("<row");
		foreach (HashCriterion criterion in criteria)
		{
			if (criterion.Value is null)
				return null;
			// Only &, <, > and " are escaped below, so a value holding a character under U+0020 is
			// refused rather than hashed. Column names go out unquoted, so they must already be
			// plain identifiers.
			if (!IsPlainName(criterion.Column) || criterion.Value.Any(c => c < ' '))
				return null;

			// Attributes follow the order of the criteria, so reordering the same criteria changes
			// the hash.
			element.Append(' ').Append(criterion.Column).Append("=\"").Append(Attribute(criterion.Value)).Append('"');
		}

		element.Append("/>");
		// Encoding.Unicode is UTF-16 little-endian, and Convert.ToHexString emits upper-case hex.
		// The 16-byte MD5 becomes 32 characters, the same shape as the server's
		// CONVERT(VARCHAR(32), ..., 2).
		return Convert.ToHexString(MD5.HashData(Encoding.Unicode.GetBytes(element.ToString())));
	}

	private static bool IsPlainName(string name) => !string.IsNullOrEmpty(name)
		&& (char.IsAsciiLetter(name[0]) || name[0] == '_')
		&& name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

	/// <summary>
	/// The ampersand must be replaced first. Otherwise the entities added later would be escaped
	/// again: "&lt;" would end up as "&amp;amp;lt;" instead of "&amp;lt;".
	/// </summary>
	private static string Attribute(string value) => value
		.Replace("&", "&amp;", StringComparison.Ordinal)
		.Replace("<", "&lt;", StringComparison.Ordinal)
		.Replace(">", "&gt;", StringComparison.Ordinal)
		.Replace("\"", "&quot;", StringComparison.Ordinal);

	/// <devdoc>
	///		<para><inheritdoc cref="IHashDiscoveryService.DiscoverHashesAsync"/></para>
	///	</devdoc>
	public Task<IReadOnlyDictionary<string, string>> DiscoverHashesAsync(IDatabaseSession session, IReadOnlyList<HashDiscoveryRequest> requests, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(session);
		ArgumentNullException.ThrowIfNull(requests);

		// The per-request round trips are synchronous, so the whole loop runs on the thread pool.
		return Task.Run<IReadOnlyDictionary<string, string>>(() =>
		{
			Dictionary<string, string> found = new(StringComparer.Ordinal);
			// An empty batch returns before any connection is fetched or opened.
			if (requests.Count == 0)
				return found;

			using DbConnection connection = session.GetConnection();
			// The session may hand back an already open connection; only a closed one is opened
			// here.
			if (connection.State != System.Data.ConnectionState.Open)
				connection.Open();

			foreach (HashDiscoveryRequest request in requests)
			{
				cancellationToken.ThrowIfCancellationRequested();

				// A criterion-less row never enters the key index, so a request for it can only ever miss. An old hash already resolved would be overwritten by an equal value anyway.
				if (request.Criteria.Count == 0 || found.ContainsKey(request.OldHash))
					continue;

				using SqlCommand command = MicrosoftReads.WithTimeout((SqlCommand) connection.CreateCommand());

				// The values are bound as parameters, never inlined; column names are bracket-quoted.
				StringBuilder projection = new();
				for (int index = 0; index < request.Criteria.Count; index++)
				{
					if (index > 0)
						projection.Append(", ");

					string parameter = "@p" + index;
					// Doubling ] keeps a name from closing its bracket early, e.g. a]b becomes
					// [a]]b].
					string column = "[" + request.Criteria[index].Column.Replace("]", "]]") + "]";
					projection.Append(parameter).Append(" AS ").Append(column);
					command.Parameters.AddWithValue(parameter, request.Criteria[index].Value ?? (object)DBNull.Value);
				}

				// Style 2 writes hex without a 0x prefix. VARCHAR(32) holds exactly the 32 hex
				// characters of a 16-byte MD5.
				command.CommandText = $"SELECT CONVERT(VARCHAR(32), HASHBYTES('MD5', (SELECT {projection} FOR XML RAW)), 2)";
				object? value = MicrosoftReads.Read(command, command.ExecuteScalar, cancellationToken);
				// A request with no server answer is left out of the result, never mapped to an
				// empty hash.
				if (value is null or DBNull)
					continue;

				string discovered = value.ToString()!;
				if (string.IsNullOrEmpty(discovered))
					continue;

				found[request.OldHash] = discovered;
			}

			return found;
		}, cancellationToken);
	}
}
