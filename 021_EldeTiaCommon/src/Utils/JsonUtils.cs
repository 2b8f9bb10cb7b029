/*
 * Reads and writes whole JSON files with System.Text.Json. Callers that pass no options get the
 * shared camelCase, indented settings, so a file written here reads back with the same property
 * names.
 */
using System.Text.Json;

namespace EldeTia.Common.Utils;

public static class JsonUtils
{
    /// <summary>
    /// Property names are written in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions DefaultOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public static T? DeserializeFromFile<T>(string filePath, JsonSerializerOptions? options = null)
    {
        using var stream = File.OpenRead(filePath);
        return JsonSerializer.Deserialize<T>(stream, options ?? DefaultOptions);
    }

    public static void SerializeToFile<T>(T value, string filePath, JsonSerializerOptions? options = null)
    {
        // The whole document is serialized in memory first and then written, replacing any file
        // already at the path.
        File.WriteAllText(filePath, JsonSerializer.Serialize(value, options ?? DefaultOptions));
    }
}
