/*
 * Sets the JSON form of a script's metadata. The optional fields are left out when they hold their
 * default (false or null). Template, category, name and variables are always written, with empty
 * values by default. Both boolean flags go through `BooleanStringConverter`, so stored strings
 * such as "True" read back as booleans.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EldeTia.Database.Model;

public class ScriptMetadata
{
    /// <summary>
    /// A false value is left out of the output, and a missing property reads back as false.
    /// </summary>
    [JsonPropertyName("static")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonConverter(typeof(BooleanStringConverter))]
    public bool Static { get; set; }

    [JsonPropertyName("rollbackShift")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? RollbackShift { get; set; }

    [JsonPropertyName("custom")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonConverter(typeof(BooleanStringConverter))]
    public bool Custom { get; set; }

    [JsonPropertyName("targetDatabaseExpression")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? TargetDatabaseExpression { get; set; }

    [JsonPropertyName("workItem")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? WorkItem { get; set; }

    /// <summary>
    /// No ignore condition, so this is written even when empty.
    /// </summary>
    [JsonPropertyName("template")]
    public string Template { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty dictionary and is always written, empty or not.
    /// </summary>
    [JsonPropertyName("variables")]
    public Dictionary<string, string> Variables { get; set; } = new();
}

/// <summary>
/// Writes booleans as JSON <c>true</c>/<c>false</c>. Reading accepts those tokens and a
/// case-insensitive string form too; anything else reads as <c>false</c>.
/// </summary>
internal class BooleanStringConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A string token goes through `bool.TryParse`, which ignores case, so "TRUE" reads as
        // true. "yes", "1" or a number token read as false.
        return reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.False => false,
            JsonTokenType.String => bool.TryParse(reader.GetString(), out var parsed) && parsed,
            _ => false
        };
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
    {
        // A value read from a string is written back as a bare true or false token.
        writer.WriteBooleanValue(value);
    }
}
