/*
 * Checks the SQL text and parameters the deployment history query service sends, using fake
 * connections that answer each command through a lambda and record it with its parameter values.
 * RecordingConnection gets @ parameters and TOP 1 probes, while FakeOracleConnection gets :
 * parameters and ROWNUM limits. Rows come from an in-memory DataTable, so the tests also check how
 * columns map onto records, including zipped log and script text.
 */
using System.Data;
using EldeTia.Common.Utils;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Dapper;

namespace EldeTia.Repository.Tests;

public class DapperDeploymentHistoryQueryServiceTests
{
    private readonly DapperDeploymentHistoryQueryService _service = new();

    /// <summary>
    /// One history row: REVERSAL_ID and END_TIME are null, and LOG_OUTPUT holds zipped text.
    /// </summary>
    private static DataTable HistoryRows()
    {
        var table = new DataTable();
        foreach (var (name, type) in new (string, Type)[] { ("ID", typeof(int)), ("WORK_ITEM", typeof(string)), ("VERSION", typeof(int)), ("ARTIFACT", typeof(string)),
                     ("REVERSAL_ID", typeof(int)), ("STATUS", typeof(string)), ("START_TIME", typeof(DateTime)), ("END_TIME", typeof(DateTime)), ("LOG_OUTPUT", typeof(byte[])) })
            table.Columns.Add(name, type);
        table.Rows.Add(7, "PROJ-1", 3, "release.zip", DBNull.Value, "SUCCESS", new DateTime(2026, 5, 1), DBNull.Value, StringCompressor.Zip("deployed 4 scripts"));
        return table;
    }

    [Fact]
    public async Task Schema_capabilities_follow_which_probe_columns_answer()
    {
        // Any probe naming START_TIME fails and the rest answer 1, so the status column is found
        // and the time columns are not.
        var sqlServer = new RecordingConnection(c => c.CommandText.Contains("START_TIME") ? new InvalidOperationException("Invalid column name") : (object)1);
        var found = await _service.DetectSchemaCapabilitiesAsync(sqlServer, "dbo.AUDIT_HISTORY");
        Assert.True(found.HasStatusColumn);
        Assert.False(found.HasStartEndTimeColumns);
        Assert.Equal("SELECT TOP 1 STATUS FROM dbo.AUDIT_HISTORY", sqlServer.Commands[0].CommandText);

        var oracle = new FakeOracleConnection(_ => 1);
        Assert.True((await _service.DetectSchemaCapabilitiesAsync(oracle, "AUDIT_HISTORY")).HasStartEndTimeColumns);
        Assert.All(oracle.Commands, c => Assert.EndsWith("WHERE ROWNUM <= 1", c.CommandText));
    }

    [Fact]
    public async Task A_history_page_passes_filter_and_paging_as_parameters_and_maps_the_rows()
    {
        var connection = new RecordingConnection(_ => HistoryRows());
        var capabilities = new DeploymentHistorySchemaCapabilities { HasStatusColumn = true, HasStartEndTimeColumns = true };

        // Page 2 of size 20 gives offset 40, so pages count from zero; the filter with a quote
        // goes in only as a parameter value.
        var record = Assert.Single(await _service.GetHistoryPageAsync(connection, "AUDIT_HISTORY", capabilities, 2, 20, "PROJ-1' OR 1=1 --"));

        var command = connection.Commands.Single();
        Assert.Equal("SELECT ID, WORK_ITEM, VERSION, ARTIFACT, REVERSAL_ID, STATUS, START_TIME, END_TIME, LOG_OUTPUT FROM AUDIT_HISTORY WHERE WORK_ITEM = @WorkItem ORDER BY START_TIME DESC OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY", command.CommandText);
        Assert.Equal("PROJ-1' OR 1=1 --", command.Values["WorkItem"]);
        Assert.Equal((40, 20), ((int)command.Values["Offset"]!, (int)command.Values["PageSize"]!));
        // STATUS SUCCESS maps to its first letter, DBNull to null, and the log is unzipped.
        Assert.Equal((7, "PROJ-1", 3, (int?)null, (char?)'S', (DateTime?)null, "deployed 4 scripts"), (record.Id, record.WorkItem, record.Version, record.ReversalId, record.Status, record.EndTime, record.LogOutput));
    }

    [Fact]
    public async Task Without_a_filter_or_time_columns_oracle_orders_by_id_and_counts_everything()
    {
        // COUNT answers as a decimal, which the count call turns into the int 12.
        var connection = new FakeOracleConnection(c => c.CommandText.StartsWith("SELECT COUNT") ? (object)12m : HistoryRows());

        // A whitespace-only filter counts as none, so no WHERE clause or WorkItem parameter is
        // sent; without time columns the page orders by ID and leaves out STATUS, START_TIME and
        // END_TIME.
        await _service.GetHistoryPageAsync(connection, "AUDIT_HISTORY", new DeploymentHistorySchemaCapabilities(), 0, 10, "  ");
        Assert.Equal(12, await _service.GetHistoryCountAsync(connection, "AUDIT_HISTORY", " "));

        Assert.Equal("SELECT ID, WORK_ITEM, VERSION, ARTIFACT, REVERSAL_ID, LOG_OUTPUT FROM AUDIT_HISTORY ORDER BY ID DESC OFFSET :Offset ROWS FETCH NEXT :PageSize ROWS ONLY", connection.Commands[0].CommandText);
        Assert.False(connection.Commands[0].Values.ContainsKey("WorkItem"));
        Assert.Equal("SELECT COUNT(*) FROM AUDIT_HISTORY", connection.Commands[1].CommandText);
    }

    [Fact]
    public async Task Reversals_of_a_deployment_are_read_by_parameter_and_unzipped()
    {
        var rows = new DataTable();
        rows.Columns.Add("ID", typeof(int)); rows.Columns.Add("SEQUENCE", typeof(int)); rows.Columns.Add("CATEGORY", typeof(string)); rows.Columns.Add("NAME", typeof(string)); rows.Columns.Add("SCRIPT", typeof(byte[]));
        rows.Rows.Add(7, 1, "Tables", "Customer.sql", StringCompressor.Zip("DELETE FROM CUSTOMER"));
        var connection = new FakeOracleConnection(_ => rows);

        var reversal = Assert.Single(await _service.GetReversalsByHistoryIdAsync(connection, "AUDIT_REVERSAL", 7));

        // Reversal steps come back by ascending SEQUENCE with SCRIPT unzipped.
        Assert.Equal("SELECT ID, SEQUENCE, CATEGORY, NAME, SCRIPT FROM AUDIT_REVERSAL WHERE ID = :HistoryId ORDER BY SEQUENCE ASC", connection.Commands[0].CommandText);
        Assert.Equal(7, connection.Commands[0].Values["HistoryId"]);
        Assert.Equal("DELETE FROM CUSTOMER", reversal.Script);
    }

    [Theory]
    [InlineData("AUDIT_HISTORY; DROP TABLE USERS")]
    [InlineData(" ")]
    public async Task Table_names_that_could_carry_sql_are_refused_before_any_query(string table)
    {
        var connection = new RecordingConnection(_ => HistoryRows());
        // Both a name with a statement after it and a blank name throw before any command is
        // recorded.
        await Assert.ThrowsAsync<ArgumentException>(() => _service.GetHistoryCountAsync(connection, table));
        Assert.Empty(connection.Commands);
    }
}
