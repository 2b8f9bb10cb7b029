using System.Data.Common;

namespace EldeTia.Foundation.Database.Interfaces;

/// <summary>
/// Reads the deployment audit tables (history, reversal and summary) of a target database.
/// </summary>
public interface IDeploymentHistoryQueryService
{
    Task<DeploymentHistorySchemaCapabilities> DetectSchemaCapabilitiesAsync(DbConnection connection, string auditTableName, CancellationToken cancellationToken = default);

    /// <summary>
    /// One page of history rows, newest first; <paramref name="pageIndex"/> counts from 0.
    /// </summary>
    Task<IReadOnlyList<DeploymentHistoryRecord>> GetHistoryPageAsync(DbConnection connection, string auditTableName, DeploymentHistorySchemaCapabilities capabilities, int pageIndex, int pageSize, string? workItemFilter = null, CancellationToken cancellationToken = default);

    Task<int> GetHistoryCountAsync(DbConnection connection, string auditTableName, string? workItemFilter = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DeploymentReversalRecord>> GetReversalsByHistoryIdAsync(DbConnection connection, string reversalTableName, int historyId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DeploymentSummaryRecord>> GetSummaryByHistoryIdAsync(DbConnection connection, string summaryTableName, int historyId, CancellationToken cancellationToken = default);
}
