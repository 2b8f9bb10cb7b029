namespace EldeTia.Database.Model;

/// <summary>A data column's logical kind together with the source column's type.</summary>
public sealed class LogicalColumnType
{
    public LogicalTypeKind Kind { get; set; }

    public string? DataType { get; set; }

    public int? Length { get; set; }

    public int? Precision { get; set; }

    public int? Scale { get; set; }

    public bool PrimaryKey { get; set; }
}
