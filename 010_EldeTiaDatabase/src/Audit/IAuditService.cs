using System.Threading.Tasks;

namespace EldeTia.Database.Audit;

/// <summary>
/// Provides CRUD operations for audit tables, including inserting and updating audit records.
/// </summary>
public interface IAuditService
{
    /// <summary>
    /// Constructs the audit database tables.
    /// </summary>
    Task CreateTables(IAuditOptions auditOptions);
    
    /// <summary>
    /// Inserts an audit record and returns the unique identifier of the newly created record.
    /// </summary>
    Task<int> CreateAuditHistoryRecord(string workItem, IAuditOptions auditOptions);
    /// <summary>
    /// Records one reversal step for a work item by its file path, sequence number and category.
    /// </summary>
    Task CreateAuditReversalRecord(string filepath, int sequence, string category, IAuditOptions auditOptions);

    /// <summary>
    /// Updates an existing audit record with the provided log output and associated metadata.
    /// </summary>
    Task UpdateAuditRecordWithLogOutput(byte[] logOutput, bool hasErrors, IAuditOptions auditOptions);

    /// <summary>
    /// Creates a deployment summary record.
    /// </summary>
    Task CreateDeploymentSummary(EldeTia.Foundation.Database.DeploymentSummary deploymentSummary, IAuditOptions auditOptions);
    /// <summary>
    /// Exports the stored compensation records into the given output directory and returns them as
    /// a manifest.
    /// </summary>
    Task<EldeTia.Common.Model.Manifest> ExtractCompensationRecords(string outputDirectory, IAuditOptions auditOptions);
}
