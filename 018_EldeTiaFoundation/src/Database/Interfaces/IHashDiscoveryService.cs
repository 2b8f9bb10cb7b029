using EldeTia.Common;

namespace EldeTia.Foundation.Database.Interfaces;

/// <summary>
/// Computes row hashes on the server of one database vendor.
/// </summary>
public interface IHashDiscoveryService
{
    DatabaseVendor DatabaseVendor { get; }

    /// <summary>
    /// Maps each request's old hash to the hash the server computes; requests without an answer
    /// are left out.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> DiscoverHashesAsync(IDatabaseSession session, IReadOnlyList<HashDiscoveryRequest> requests, CancellationToken cancellationToken);
}
