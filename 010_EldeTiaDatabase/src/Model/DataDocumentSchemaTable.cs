namespace EldeTia.Database.Model;

/// <summary>A lookup table's schema, carried so a document inflates without the source database.</summary>
public sealed class DataDocumentSchemaTable
{
    public string? Schema { get; set; }

    public string Name { get; set; } = string.Empty;

    public List<DataDocumentSchemaColumn> Columns { get; set; } = [];
}
