namespace EldeTia.Database.Model;

/// <summary>One column/value pair of the criteria that selected an XML substitution's row.</summary>
public sealed class DataDocumentSubstitutionKey
{
    public string Column { get; set; } = string.Empty;

    public string? Value { get; set; }
}
