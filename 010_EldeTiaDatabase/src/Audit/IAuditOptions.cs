/*
 * Contract for audit settings: read-only switches and the database, schema and table names audit
 * data uses, plus settable artifact name, work item, version number and optional history id.
 */
using EldeTia.Database.Model;

namespace EldeTia.Database.Audit
{
    public interface IAuditOptions
    {
        string ArtifactName { get; set; }
        bool AuditEnabled { get; }
        int? AuditHistoryId { get; set; }   
        string AuditDatabase { get; }
        string AuditHistoryTableName { get; }
        string AuditReversalTableName { get; }
        string AuditSummaryTableName { get; }
        string AuditSchema { get; }
        bool AuditInitialize { get; }
        int AuditReversalId { get; }
        string WorkItem { get; set; }
        int VersionNumber { get; set; }
    }
}
