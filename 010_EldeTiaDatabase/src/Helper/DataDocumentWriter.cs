using System.Data;
using System.Text.Json.Nodes;
using EldeTia.Database.Model;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;

namespace EldeTia.Database.Helper;

/// <summary>Builds a data document from the rows a scripter captured for one component.</summary>
public static class DataDocumentWriter
{
    /// <param name="template">The component's template.</param>
    /// <param name="component">The component: its category, name, file name and variables.</param>
    /// <param name="tables">The captured rows, one entry per template table.</param>
    /// <param name="sourceVendor">The vendor the rows were read from.</param>
    /// <param name="targetDatabase">The database the component deploys into, variables substituted; null for the connection's own.</param>
    /// <param name="context">What the capture found beside the rows: licensee, database context, lookup schemas.</param>
    /// <param name="operation">How the document applies.</param>
    public static DataDocument Build(
        IEldeTiaTemplate template,
        SqlComponent component,
        IReadOnlyList<CapturedTable> tables,
        string sourceVendor,
        string? targetDatabase,
        CapturedContext? context,
        DataDocumentOperation operation)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(tables);

        DataTemplate? dataTemplate = template as DataTemplate;

        DataDocument document = new()
        {
            Operation = operation,
            Category = component.Category,
            Name = component.Name,
            FileName = component.FileName,
            Variables = new Dictionary<string, string>(component.Variables ?? []),
            Template = template.FileName ?? string.Empty,
            TemplateVersion = template.Version,
            StructuralFingerprint = dataTemplate is null ? null : StructuralFingerprint.Compute(dataTemplate),
            TemplateScript = dataTemplate is null ? null : ScriptSurface.Write(dataTemplate),
            SourceVendor = sourceVendor,
            LicensedTo = context?.LicensedTo,
            TargetDatabaseExpression = targetDatabase,
            DatabaseContextName = context?.DatabaseContextName,
            LookupSchemas = context is { LookupSchemas.Count: > 0 }
                ? context.LookupSchemas.Select(ToSchemaTable).ToList()
                : null
        };

        foreach (CapturedTable captured in tables)
            document.Tables.Add(ToTable(captured));

        if (dataTemplate is not null)
            UnscriptedColumns.Strip(document, dataTemplate);

        return document;
    }

    private static DataDocumentTable ToTable(CapturedTable captured)
    {
        DataDocumentTable table = new()
        {
            Id = captured.Id,
            Schema = captured.Schema,
            Name = captured.Name,
            XmlSubstitutions = captured.XmlSubstitutions
        };

        // The database's own description of each column, where the table resolved.
        Dictionary<string, DatabaseColumn> resolved = new(StringComparer.OrdinalIgnoreCase);

        foreach (DatabaseColumn column in captured.ResolvedTable?.Columns ?? [])
            resolved.TryAdd(column.Name, column);

        DataTable data = captured.Data ?? new DataTable();

        foreach (DataColumn column in data.Columns)
        {
            resolved.TryGetValue(column.ColumnName, out DatabaseColumn? source);

            table.Columns[column.ColumnName] = new LogicalColumnType
            {
                Kind = LogicalTypeMapper.KindFromClrType(column.DataType),
                DataType = source?.DataType,
                Length = source is { Length: > 0 } ? source.Length : null,
                Precision = source is { Precision: > 0 } ? source.Precision : null,
                Scale = source is { Scale: > 0 } ? source.Scale : null,
                PrimaryKey = source?.PrimaryKey ?? false
            };
        }

        foreach (DataRow row in data.Rows)
        {
            JsonObject values = [];

            foreach (DataColumn column in data.Columns)
                values[column.ColumnName] = DataValueEncoder.Encode(row[column], table.Columns[column.ColumnName].Kind);

            table.Rows.Add(values);
        }

        // Columns of the table whose values the capture did not read travel by their schema only.
        List<DataDocumentSchemaColumn> schemaOnly = [.. resolved.Values
            .Where(column => !table.Columns.ContainsKey(column.Name) && !string.IsNullOrEmpty(column.DataType))
            .Select(ToSchemaColumn)];

        table.SchemaOnlyColumns = schemaOnly.Count > 0 ? schemaOnly : null;

        return table;
    }

    private static DataDocumentSchemaTable ToSchemaTable(CapturedSchemaTable lookup) => new()
    {
        Schema = lookup.Schema,
        Name = lookup.Table.TableName,
        Columns = [.. lookup.Table.Columns.Where(column => !string.IsNullOrEmpty(column.DataType)).Select(ToSchemaColumn)]
    };

    private static DataDocumentSchemaColumn ToSchemaColumn(DatabaseColumn column) => new()
    {
        Name = column.Name,
        DataType = column.DataType,
        Length = column.Length,
        Precision = column.Precision,
        Scale = column.Scale,
        PrimaryKey = column.PrimaryKey
    };
}
