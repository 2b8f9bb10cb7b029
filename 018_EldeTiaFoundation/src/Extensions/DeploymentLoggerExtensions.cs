using EldeTia.Foundation.Database;
using Microsoft.Extensions.Logging;

namespace EldeTia.Foundation.Extensions;

/// <summary>
/// Log lines that frame a deployment run (023 writes them into the log kept with the audit record).
/// </summary>
public static class DeploymentLoggerExtensions
{
    /// <summary>Marks the start of a run that reverses the deployment recorded under the given audit id.</summary>
    public static void WriteReversalHeader(this ILogger logger, string originalAuditId)
    {
        logger.LogInformation("================================ REVERSAL ================================");
        logger.LogInformation("Reversal of audit record : {OriginalAuditId}", originalAuditId);
        logger.LogInformation("==========================================================================");
    }

    /// <summary>The per-table counts and the outcome of a run against the named connection.</summary>
    public static void WriteDeploymentSummary(this ILogger logger, DeploymentSummary deploymentSummary, string connectionName)
    {
        logger.LogInformation("Deployment summary : {ConnectionName}", connectionName);
        deploymentSummary.Write(logger);
    }
}
