/*
 * Builds the shared fixture: a DataTemplate for a Sales/Items table keyed on Id, and DataDocuments
 * over the matching table. A document comes either in sync form, carrying rows, or in changeset
 * form, carrying changes and a work item. Every call returns new objects, so tests may modify what
 * they receive.
 */
using System.Text.Json.Nodes;
using EldeTia.Database.Model;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Tests;

/// <summary>A small Items table, its template and documents over it.</summary>
internal static class Documents
{
    public static DataTemplate Template() => new()
    {
        Name = "Items",
        Category = "Sales",
        OutputFormatString = "json",
        Tables =
        [
            new Table
            {
                // Table Id 1, schema dbo and name Items match the document table that Table below
                // builds.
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
    /// Prices are strings, so merged and changed values are compared as text, such as "0.25".
    /// </summary>
    public static JsonObject Row(int id, string name, string price) =>
        new() { ["Id"] = id, ["Name"] = name, ["Price"] = price };

    public static DataDocument Sync(params JsonObject[] rows)
    {
        var table = Table();
        table.Rows.AddRange(rows);
        return Header(DataDocumentOperation.Sync, table);
    }

    public static DataDocument Changeset(params DataDocumentChange[] changes)
    {
        var table = Table();
        table.Changes = [.. changes];
        var document = Header(DataDocumentOperation.Changeset, table);
        document.Changeset = new DataDocumentChangeset { WorkItem = "JIRA-7" };
        return document;
    }

    /// <summary>
    /// Each data column carries a logical type; RowVersion is listed only as a schema-only column
    /// and never appears in rows.
    /// </summary>
    private static DataDocumentTable Table() => new()
    {
        Id = 1,
        Schema = "dbo",
        Name = "Items",
        Columns =
        {
            ["Id"] = new LogicalColumnType { Kind = LogicalTypeKind.Integer, DataType = "int", PrimaryKey = true },
            ["Name"] = new LogicalColumnType { Kind = LogicalTypeKind.String, DataType = "nvarchar", Length = 50 },
            ["Price"] = new LogicalColumnType { Kind = LogicalTypeKind.Decimal, DataType = "decimal", Precision = 10, Scale = 2 }
        },
        SchemaOnlyColumns = [new DataDocumentSchemaColumn { Name = "RowVersion", DataType = "timestamp" }]
    };

    /// <summary>
    /// Sets the header fields that both document forms share, including template version 2 and an
    /// ${ENV} variable, then attaches the single table.
    /// </summary>
    private static DataDocument Header(DataDocumentOperation operation, DataDocumentTable table)
    {
        var document = new DataDocument
        {
            Operation = operation,
            Category = "Sales",
            Name = "Items",
            Template = "Items.xml",
            TemplateVersion = 2,
            SourceVendor = "Microsoft",
            Variables = new Dictionary<string, string> { ["${ENV}"] = "test" }
        };
        document.Tables.Add(table);
        return document;
    }
}
