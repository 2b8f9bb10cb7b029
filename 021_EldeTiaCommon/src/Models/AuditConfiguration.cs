/*
 * Holds read-only audit settings: a reference, three table names, a reversal flag and a history
 * id, each set by the constructor. If the optional arguments are omitted, reversal mode is off and
 * the history id is -1.
 */
namespace EldeTia.Common.Models;

public class AuditConfiguration
{
    public string AuditReference { get; }

    public int AuditVersion { get; }

    public int AuditHistoryId { get; }

    public string AuditTableName { get; }

    public string ReversalTableName { get; }

    public string SummaryTableName { get; }

    public bool AuditReversalMode { get; }

    public AuditConfiguration(string auditReference, string auditTableName, string reversalTableName, string summaryTableName, bool auditReversalMode = false, int auditHistoryId = -1)
    {
        AuditReference = auditReference;
        AuditTableName = auditTableName;
        ReversalTableName = reversalTableName;
        SummaryTableName  = summaryTableName;
        AuditReversalMode = auditReversalMode;
        AuditHistoryId = auditHistoryId;
    }
}
