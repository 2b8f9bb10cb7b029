/*
 * Checks that MicrosoftAuditService refuses an audit schema name carrying a closing bracket and
 * extra statements before it opens any connection. The connection string points at a port where
 * nothing listens, so reaching the server would end in a different error than the expected
 * ArgumentException.
 */
using EldeTia.Database.Audit;
using EldeTia.SqlServer.Audit;

namespace EldeTia.SqlServer.Tests;

public sealed class AuditIdentifierTests
{
    [Fact]
    public async Task UnsafeAuditSchemaIsRefusedBeforeAnyConnection()
    {
        // No server listens here: the name must be refused before a connection is tried.
        var service = new MicrosoftAuditService(new MicrosoftConnectionProvider("Server=127.0.0.1,1;Connect Timeout=1", "none"));

        // ParamName on the ArgumentException names the option that held the bad value.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => service.CreateTables(new Options { AuditSchema = "audit];DROP TABLE x;--" }));

        Assert.Equal("AuditSchema", error.ParamName);
    }

    /// <summary>
    /// Minimal IAuditOptions whose only value the test varies is AuditSchema.
    /// </summary>
    private sealed class Options : IAuditOptions
    {
        public string ArtifactName { get; set; } = "";
        public bool AuditEnabled => true;
        public int? AuditHistoryId { get; set; }
        public string AuditDatabase { get; init; } = "";
        public string AuditHistoryTableName => "deploy_history";
        public string AuditReversalTableName => "deploy_reversal";
        public string AuditSummaryTableName => "deploy_summary";
        public string AuditSchema { get; init; } = "";
        public bool AuditInitialize => true;
        public int AuditReversalId => 0;
        public string WorkItem { get; set; } = "";
        public int VersionNumber { get; set; }
    }
}
