/*
 * Holds immutable settings that name an audit reference, its audit, reversal and summary tables, a
 * reversal-mode flag and a history id.
 */
namespace EldeTia.Core.Models
{
	public class AuditConfiguration
	{
		public string AuditReference { get; }
		public int AuditVersion { get; }
		public int AuditHistoryId { get; }
		public string AuditTableName { get; }
		public string ReversalTableName { get; }
		public string SummaryTableName { get; }
		public bool AuditReversalMode { get; }		

		/// <summary>
		/// When omitted, auditReversalMode is false and auditHistoryId is -1; AuditVersion is not
		/// set by this constructor, so it stays at the int default of 0.
		/// </summary>
		public AuditConfiguration(string auditReference, string auditTableName, string reversalTableName, string summaryTableName, bool auditReversalMode = false, int auditHistoryId = -1)
		{
			AuditReference = auditReference;			
			AuditTableName = auditTableName;
			ReversalTableName = reversalTableName;
			SummaryTableName = summaryTableName;
			AuditReversalMode = auditReversalMode;			
			AuditHistoryId = auditHistoryId;
		}
	}
}
