using System.Text.Json.Serialization;

namespace EldeTia.Database.Cache;

/// <summary>
/// DTO for serializing a table schema entry to persistent cache.
/// </summary>
public class PersistedTableSchemaEntry
{
    /// <summary>
    /// Cache entry version for detecting format changes.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = 5;

    /// <summary>
    /// Database identifier.
    /// </summary>
    [JsonPropertyName("databaseIdentifier")]
    public string DatabaseIdentifier { get; set; } = string.Empty;

    /// <summary>
    /// Table name.
    /// </summary>
    [JsonPropertyName("tableName")]
    public string TableName { get; set; } = string.Empty;

    /// <summary>
    /// Hash of the schema for cache invalidation.
    /// </summary>
    [JsonPropertyName("schemaHash")]
    public string SchemaHash { get; set; } = string.Empty;

    /// <summary>
    /// Schema representation.
    /// </summary>
    [JsonPropertyName("schema")]
    public string Schema { get; set; }

    /// <summary>
    /// Column definitions.
    /// </summary>
    [JsonPropertyName("columns")]
    public List<PersistedColumnEntry> Columns { get; set; } = [];

    /// <summary>
    /// When this cache entry was created (UTC).
    /// </summary>
    [JsonPropertyName("cachedAt")]
    public DateTime CachedAt { get; set; }

    /// <summary>
    /// When the schema hash was last validated against the database (UTC).
    /// </summary>
    [JsonPropertyName("lastValidated")]
    public DateTime LastValidated { get; set; }
}
