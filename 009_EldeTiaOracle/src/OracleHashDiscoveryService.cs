/*
 * Produces MD5 hashes in uppercase hex for lists of hash criteria, keyed by each request's old
 * hash. Compute hashes the concatenated values locally and returns null when it cannot.
 * DiscoverHashesAsync has Oracle compute STANDARD_HASH over the bound values, one query per
 * request.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using EldeTia.Common;
using EldeTia.Foundation.Database.Exceptions;
using EldeTia.Foundation.Database.Interfaces;

namespace EldeTia.Oracle;

/// <summary>
/// Discovers MD5 hashes for current source rows by mirroring the Oracle migration generator's
/// STANDARD_HASH expression.
/// </summary>
public sealed class OracleHashDiscoveryService : IHashDiscoveryService
{
    public DatabaseVendor DatabaseVendor => DatabaseVendor.Oracle;

    public string? Compute(IReadOnlyList<HashCriterion> criteria)
    {
        // No criteria means there is nothing to hash, so the result is null rather than the hash
        // of an empty string.
        if (criteria is null || criteria.Count is 0) {
            return null;
        }

        var concatenated = new StringBuilder();
        foreach (var criterion in criteria) {
            // A single null value gives null for the whole list.
            if (criterion.Value is null) {
                return null;
            }
            // Oracle converts characters through the database character set inside a query, so
            // only plain ASCII is hashed here; strings holding anything above ASCII fall back to
            // the query.
            foreach (var ch in criterion.Value) {
                if (ch > '\x7f') {
                    return null;
                }
            }
            concatenated.Append(criterion.Value);
        }
        // Values are joined without separators, so criteria "A" and "B" hash as "AB". ToHexString
        // returns uppercase, the same case RAWTOHEX produces.
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(concatenated.ToString())));
    }

    public Task<IReadOnlyDictionary<string, string>> DiscoverHashesAsync(
        IDatabaseSession session,
        IReadOnlyList<HashDiscoveryRequest> requests,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(requests);

        // A synchronous ADO.NET connection in a Task.Run-wrapped task so the calling scheduler
        // thread is freed and concurrent lookups can overlap.
        return Task.Run<IReadOnlyDictionary<string, string>>(() => {
            // Keys are old hashes, compared ordinally.
            var results = new Dictionary<string, string>(StringComparer.Ordinal);
            if (requests.Count is 0) {
                return results;
            }
            using var connection = session.GetConnection();
            if (connection.State is not ConnectionState.Open) {
                connection.Open();
            }
            foreach (var request in requests) {
                // Cancellation is checked once per request, before its query runs.
                cancellationToken.ThrowIfCancellationRequested();
                // A request with no criteria is skipped, and so is any later request whose old
                // hash already has a result.
                if (request.Criteria.Count is 0 || results.ContainsKey(request.OldHash)) {
                    continue;
                }
                var builder = new StringBuilder();
                using var command = OracleReads.WithTimeout((global::Oracle.ManagedDataAccess.Client.OracleCommand)connection.CreateCommand());
                for (var i = 0; i < request.Criteria.Count; i++) {
                    if (i > 0) {
                        builder.Append(" || ");
                    }
                    // Parameters are named p0, p1 and so on, so two criteria give ":p0 || :p1".
                    // BindByName makes Oracle bind them by these names.
                    var name = "p" + i;
                    builder.Append(':').Append(name);
                    command.Parameters.Add(new global::Oracle.ManagedDataAccess.Client.OracleParameter(name, request.Criteria[i].Value));
                }
                command.BindByName = true;
                command.CommandText = $"SELECT RAWTOHEX(STANDARD_HASH({builder}, 'MD5')) FROM DUAL";
                // A client-side timeout comes back as a retryable timeout exception.
                var value = OracleReads.Read(command, command.ExecuteScalar, cancellationToken);
                // A null or empty hash adds no entry, so a request can be missing from the
                // results.
                if (value is null or DBNull) {
                    continue;
                }
                var newHash = value.ToString();
                if (string.IsNullOrEmpty(newHash)) {
                    continue;
                }
                results[request.OldHash] = newHash;
            }
            return results;
        }, cancellationToken);
    }
}
