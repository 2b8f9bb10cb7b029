/*
 * Checks MicrosoftQueryHelper.GetTableDataQuery for a table with no schema whose template
 * overrides the Price column's database type and default. The template says int with default 0
 * while the database has decimal(10,2). The query therefore casts to INT, wraps the value in
 * ISNULL with 0 and aliases it as [Price] only once.
 */
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.SqlServer.Tests;

public sealed class QueryTextTests
{
    [Fact]
    public void DataQueryWithoutSchemaBracketsTheTableAndAliasesAnOverriddenDefaultOnce()
    {
        var table = new Table { Id = 1, TableName = "Items", Columns = [new Column { Name = "Id", PrimaryKeyString = "true" }, new Column { Name = "Price", DataType = "int", Default = "0" }] };
        var database = new DatabaseTable { TableName = "Items" };
        database.Columns.Add(new DatabaseColumn { Name = "Id", DataType = "int", PrimaryKey = true });
        database.Columns.Add(new DatabaseColumn { Name = "Price", DataType = "decimal", Precision = 10, Scale = 2 });

        // A is the table alias used in the FROM clause and in the column references.
        var sql = MicrosoftQueryHelper.GetTableDataQuery(new TableDefinition("A", null!, table, database), new SqlComponent("Sales", "Items"), false);

        Assert.Contains(" FROM [Items] A", sql);
        Assert.Contains("ISNULL(CAST([A].[Price] AS INT), 0) AS[Price]", sql);
    }
}
