/*
 * Feeds per-table counts into a DeploymentSummary and writes it to an in-memory logger.
 * GetTableSummary returns the same entry for a repeated name, so counts accumulate, and tables are
 * listed in the order they were first requested. With HasErrors set, the last line written is at
 * Error level.
 */
using EldeTia.Foundation.Database;
using Microsoft.Extensions.Logging;

namespace EldeTia.Foundation.Tests;

public class DeploymentSummaryTests
{
    /// <summary>
    /// Captures each formatted message with its level; every level is enabled and scopes are
    /// ignored.
    /// </summary>
    private sealed class ListLogger : ILogger
    {
        public List<(LogLevel Level, string Message)> Lines { get; } = [];
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => Lines.Add((logLevel, formatter(state, exception)));
    }

    [Fact]
    public void CountsAddUpPerTableInFirstReportedOrderAndAreWrittenAsDataLines()
    {
        var summary = new DeploymentSummary(@"sqlhost\Sales");
        summary.GetTableSummary("dbo.Country").Inserted += 3;
        summary.GetTableSummary("dbo.Currency").Updated += 1;
        summary.GetTableSummary("dbo.Country").Deleted += 2;
        summary.HasErrors = true;

        var logger = new ListLogger();
        summary.Write(logger);

        Assert.Equal(["dbo.Country", "dbo.Currency"], summary.TableOrderedList.Select(t => t.TableName));
        Assert.Equal("dbo.Country: Inserted 3, Updated 0, Deleted 2", logger.Lines[0].Message);
        Assert.Equal(LogLevel.Error, logger.Lines[^1].Level);
    }
}
