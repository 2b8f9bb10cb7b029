/*
 * Checks that an interval column is compared as text on both sides of the Oracle checksum query:
 * the document value of 1 hour 30 minutes becomes NUMTODSINTERVAL of 5400 seconds cast to the
 * column type, and the live column is wrapped in TO_CHAR with CHR(1) for null.
 */
using EldeTia.Database.Helper;
using EldeTia.Oracle.Scripting.Helpers;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Oracle.Tests;

public sealed class ChecksumQueryTests
{
    [Fact]
    public void IntervalColumnsHashAsTheSameTextOnBothSides()
    {
        var table = new TableDefinition("J", "SALES", new Table { Id = 1, TableName = "JOBS" }, new DatabaseTable());

        var sql = OracleChecksumQuery.DocumentTableQuery(table, [new ChecksumColumn("RUN_TIME", "INTERVAL DAY(2) TO SECOND(6)", null)], [[new TimeSpan(0, 1, 30, 0)]]);

        Assert.Contains("CAST(NUMTODSINTERVAL(5400, 'SECOND') AS INTERVAL DAY(2) TO SECOND(6)) \"RUN_TIME\"", sql);
        Assert.Contains("NVL(TO_CHAR(\"q\".\"RUN_TIME\"), CHR(1))", sql);
    }
}
