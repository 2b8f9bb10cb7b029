using System.Text.Json.Serialization;

namespace EldeTia.Database.Cache;

/// <summary>
/// DTO for serializing a single column entry within the JSON schema representation.
/// </summary>
public class PersistedColumnEntry
{
    /// <summary>
    /// These JSON names are the persisted format; renaming one makes cached entries deserialize
    /// that field to its initial value.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("dataType")]
    public string DataType { get; set; } = string.Empty;

    [JsonPropertyName("length")]
    public int Length { get; set; }

    [JsonPropertyName("precision")]
    public int Precision { get; set; }

    [JsonPropertyName("scale")]
    public int Scale { get; set; }

    [JsonPropertyName("primaryKey")]
    public bool PrimaryKey { get; set; }
}
