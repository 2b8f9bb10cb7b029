/*
 * Expands data documents into T-SQL without a database. Inflate feeds a document to
 * DataDocumentExpander with a fixed Items template, the Microsoft scripting provider and an Oracle
 * provider that throws, targeting SQL Server. Template and Document both describe table Id 1,
 * dbo.Items, with Id as primary key plus Name and Price. The tests assert on fragments of the
 * generated script for sync, delete and changeset operations.
 */
using System.Text.Json.Nodes;
using EldeTia.Common;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;

namespace EldeTia.SqlServer.Tests;

public sealed class OfflineInflationTests
{
    private static DataTemplate Template() => new()
    {
        Name = "Items",
        Category = "Sales",
        DeleteEnabled = true,
        OutputFormatString = "json",
        DeployModeString = "changeset",
        Tables =
        [
            new Table
            {
                // Matches the document table's Id, which is how the expander pairs the template
                // table with the document table.
                Id = 1,
                TableName = "Items",
                Schema = "dbo",
                Columns =
                [
                    new Column { Name = "Id", PrimaryKeyString = "true" },
                    new Column { Name = "Name" },
                    new Column { Name = "Price" }
                ]
            }
        ]
    };

    /// <summary>
    /// Rows passed here go into the table's Rows list; the changeset test passes none and sets
    /// Changes instead.
    /// </summary>
    private static DataDocument Document(DataDocumentOperation operation, params JsonObject[] rows)
    {
        var table = new DataDocumentTable
        {
            Id = 1,
            Schema = "dbo",
            Name = "Items",
            Columns =
            {
                ["Id"] = new LogicalColumnType { Kind = LogicalTypeKind.Integer, DataType = "int", PrimaryKey = true },
                ["Name"] = new LogicalColumnType { Kind = LogicalTypeKind.String, DataType = "nvarchar", Length = 50 },
                ["Price"] = new LogicalColumnType { Kind = LogicalTypeKind.Decimal, DataType = "decimal", Precision = 10, Scale = 2 }
            }
        };
        table.Rows.AddRange(rows);
        var document = new DataDocument
        {
            Operation = operation,
            Category = "Sales",
            Name = "Items",
            Template = "Items.xml",
            SourceVendor = "Microsoft"
        };
        document.Tables.Add(table);
        return document;
    }

    /// <summary>
    /// Price is passed as text, so the test can check how decimals are written: "0.10" appears as
    /// 0.10 in the script.
    /// </summary>
    private static JsonObject Row(int id, string name, string price) => new() { ["Id"] = id, ["Name"] = name, ["Price"] = price };

    /// <summary>
    /// A new expander per call, so no state carries between tests.
    /// </summary>
    private static ExpansionResult Inflate(DataDocument document) =>
        new DataDocumentExpander(new OneTemplate(Template()), new MicrosoftScriptingProvider(), new NoOracle())
            .Expand(document, new ExpansionOptions { TargetVendor = DatabaseVendor.Microsoft });

    [Fact]
    public void SyncDocumentInflatesToMergeInsertAndDeleteTSql()
    {
        var result = Inflate(Document(DataDocumentOperation.Sync, Row(1, "Bolt", "0.25"), Row(2, "O'Brien nut", "0.10")));

        Assert.True(result.Success, string.Join("\n", result.Errors));
        Assert.Contains("INSERT INTO @Items ([Id], [Name], [Price]) VALUES (1, 'Bolt', 0.25);", result.Sql);
        // The apostrophe in O'Brien is doubled inside the quoted literal.
        Assert.Contains("VALUES (2, 'O''Brien nut', 0.10);", result.Sql);
        Assert.Contains("MERGE [dbo].[Items] WITH(HOLDLOCK) AS [TGT]", result.Sql);
        // Source and target rows are matched on the primary key column only.
        Assert.Contains("ON [SRC].[Id] = [TGT].[Id]", result.Sql);
        Assert.Contains("DELETE [TGT] FROM [dbo].[Items] [TGT]", result.Sql);
    }

    [Fact]
    public void SyncMergeComparesEachSideInItsOwnForXmlSubquery()
    {
        var result = Inflate(Document(DataDocumentOperation.Sync, Row(1, "Bolt", "0.25")));

        Assert.True(result.Success, string.Join("\n", result.Errors));
        // Name and Price are each wrapped in FOR XML RAW per side; INTERSECT treats two NULLs as
        // equal, so NOT EXISTS is true only when the non-key values really differ.
        Assert.Contains("NOT EXISTS(SELECT (SELECT [SRC].[Name], [SRC].[Price] FOR XML RAW) INTERSECT SELECT (SELECT [TGT].[Name], [TGT].[Price] FOR XML RAW))", result.Sql);
    }

    [Fact]
    public void DeleteDocumentStagesNoRowsSoEveryTargetRowIsDeleted()
    {
        var result = Inflate(Document(DataDocumentOperation.Delete, Row(1, "Bolt", "0.25")));

        Assert.True(result.Success, string.Join("\n", result.Errors));
        // The delete operation writes no staging inserts, so every target row is missing from the
        // source and flagged for deletion.
        Assert.DoesNotContain("INSERT INTO @Items (", result.Sql);
        Assert.Contains("WHERE [SRC].[CHANGE] = 'DELETE';", result.Sql);
    }

    [Fact]
    public void ChangesetWritesAChangesetCheckPerChange()
    {
        var document = Document(DataDocumentOperation.Changeset);
        // After alone makes an insert and Before plus After makes an update; with no change
        // carrying only Before, no delete check is written.
        document.Tables[0].Changes =
        [
            new DataDocumentChange { After = Row(3, "Washer", "0.05") },
            new DataDocumentChange { Before = Row(1, "Bolt", "0.25"), After = Row(1, "Bolt", "0.30") }
        ];
        document.Changeset = new DataDocumentChangeset { WorkItem = "JIRA-7" };

        var result = Inflate(document);

        Assert.True(result.Success, string.Join("\n", result.Errors));
        Assert.Contains("SELECT 'Insert', CASE", result.Sql);
        // The insert is applied only when no target row has the after image's key.
        Assert.Contains("WHEN NOT EXISTS (SELECT 1 FROM [dbo].[Items] [TGT] WHERE [DS_AFTER].[Id] = [TGT].[Id]) THEN 'Apply'", result.Sql);
        Assert.Contains("SELECT 'Update', CASE", result.Sql);
        Assert.DoesNotContain("SELECT 'Delete', CASE", result.Sql);
    }

    /// <summary>
    /// Returns the same Items template whatever name is asked, including the document's Items.xml.
    /// </summary>
    private sealed class OneTemplate(DataTemplate template) : ITemplateProvider
    {
        public IEldeTiaTemplate GetTemplateComponent(string name) => template;
    }

    /// <summary>
    /// Every Oracle scripting call throws NotSupportedException, so a passing test shows only the
    /// Microsoft path ran.
    /// </summary>
    private sealed class NoOracle : IOracleScriptingProvider
    {
        public IScript CreateDataScriptor(DataTemplate dataTemplate, IDatabaseModelService databaseModelService) => throw new NotSupportedException();
        public IScript CreateObjectScriptor(ObjectTemplate objectTemplate) => throw new NotSupportedException();
    }
}
