namespace EldeTia.Database.Model;

/// <summary>A column known only by its schema: its values are not carried.</summary>
public sealed class DataDocumentSchemaColumn
{
    public string Name { get; set; } = string.Empty;

    public string DataType { get; set; } = string.Empty;

    public int Length { get; set; }

    public int Precision { get; set; }

    public int Scale { get; set; }

    public bool PrimaryKey { get; set; }
}
