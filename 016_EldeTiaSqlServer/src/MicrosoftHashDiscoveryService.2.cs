using System.Data.Common;
using System.Security.Cryptography;
using System.Text;

using EldeTia.Common;

using Microsoft.Data.SqlClient;

using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Foundation.Database.Settings;

namespace EldeTia.SqlServer;

/// <summary>
/// SQL Server <see cref="IHashDiscoveryService"/> implementation. <see cref="Compute"/> reproduces, on
/// the app side, the <c>CONVERT(VARCHAR(32), HASHBYTES('MD5', ...), 2)</c> hex digest of a
/// <c>FOR XML RAW</c> row: the values serialized as attributes of <c>&lt;row c="v"…/&gt;</c> with the
/// XML predefined entities escaped, encoded as UTF-16. <c>DiscoverHashesAsync</c> asks the server for that
/// digest, one <c>SELECT</c> per request.
/// </summary>
public sealed class MicrosoftHashDiscoveryService : IHashDiscoveryService
{
    public DatabaseVendor DatabaseVendor => DatabaseVendor.Microsoft;

    /// <summary>
    /// Null or empty criteria, a null value, a non-plain column name or a value with a control
    /// character all yield null, meaning no local prediction is made.
    /// </summary>
    public string? Compute(IReadOnlyList<HashCriterion> criteria)
    {
        if (criteria == null || criteria.Count == 0) return null;

        var sb = new StringBuilder("<row");
        foreach (var c in criteria)
        {
            if (c.Value == null) return null;                            // cannot certify NULL equality
            // A character below 0x20 is outside what the attribute escape handles, so no digest is
            // predicted rather than risking one that differs from the server's.
            if (!IsPlainName(c.Column) || c.Value.Any(ch => ch < 0x20)) return null; // no prediction — don't guess
            sb.Append(' ').Append(c.Column).Append("=\"").Append(Attribute(c.Value)).Append('"');
        }

        sb.Append("/>");
        // Encoding.Unicode is UTF-16 little-endian, and ToHexString gives 32 uppercase hex digits,
        // the same form as CONVERT(..., 2) of a 16-byte MD5 digest.
        return Convert.ToHexString(MD5.HashData(Encoding.Unicode.GetBytes(sb.ToString())));
    }

    /// <summary>A plain <c>[A-Za-z_][A-Za-z0-9_]*</c> predicate name — anything else (a bracket, quote,
    /// space) cannot be predicted reliably, so there is no prediction.</summary>
    private static bool IsPlainName(string? name) => !string.IsNullOrEmpty(name)
        && (char.IsAsciiLetter(name[0]) || name[0] == '_')
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>The XML predefined-entity escape only — <c>&amp;</c> first (so its own escapes aren't
    /// re-escaped), then <c>&lt;</c>/<c>&gt;</c>, then <c>&quot;</c>. Deliberately NO
    /// quote-variant folding: <c>'</c> and <c>`</c> — and the look-alike quotation marks — hash apart.</summary>
    private static string Attribute(string value) => value
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal)
        .Replace("\"", "&quot;", StringComparison.Ordinal);

    public Task<IReadOnlyDictionary<string, string>> DiscoverHashesAsync(IDatabaseSession session,
        IReadOnlyList<HashDiscoveryRequest> requests, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(requests);

        // Runs on the thread pool: opens the session connection when needed and issues one SELECT per
        // request, skipping requests without criteria and hashes already resolved.
        return Task.Run<IReadOnlyDictionary<string, string>>(() =>
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (requests.Count == 0) return result;

            using var conn = session.GetConnection();
            
            if (conn.State != System.Data.ConnectionState.Open) conn.Open();

            foreach (var request in requests)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A request whose OldHash already has an entry is skipped, so for duplicate
                // OldHash values the first successful digest is kept.
                if (request.Criteria.Count == 0 || result.ContainsKey(request.OldHash)) continue;

                using var sqlCmd = (SqlCommand)conn.CreateCommand();
                var projection = new StringBuilder();
                for (int i = 0; i < request.Criteria.Count; i++)
                {
                    if (i > 0) projection.Append(", ");
                    var param = "@p" + i;
                    // The alias becomes the XML attribute name, so a closing bracket is doubled to
                    // keep the column name intact inside the bracketed identifier.
                    var alias = "[" + request.Criteria[i].Column.Replace("]", "]]") + "]";
                    projection.Append(param).Append(" AS ").Append(alias);
                    // A null Value is passed to AddWithValue as DBNull.Value.
                    sqlCmd.Parameters.AddWithValue(param, request.Criteria[i].Value ?? (object)DBNull.Value);
                }

                // The criteria are projected in list order, so the attribute order in the XML, and
                // therefore the digest, follows that order.
                sqlCmd.CommandText = $"SELECT CONVERT(VARCHAR(32), HASHBYTES('MD5', (SELECT {projection} FOR XML RAW)), 2)";
                var scalar = sqlCmd.ExecuteScalar();
                // A NULL or empty scalar records nothing, so callers see no entry for that
                // OldHash.
                if (scalar is null || scalar is DBNull) continue;   // no digest → nothing to record

                var newHash = scalar.ToString();
                if (string.IsNullOrEmpty(newHash)) continue;

                result[request.OldHash] = newHash;
            }

            return result;
        }, cancellationToken);
    }
}
