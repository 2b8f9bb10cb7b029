using Newtonsoft.Json.Linq;

namespace EldeTia.Git;

/// <summary>
/// Reads the top-level folders of a JSON document and names their entries.
/// </summary>
internal static class JsonFolderExtensions
{
    /// <summary>
    /// The object stored under the folder name (case-insensitive); an empty object when there is none.
    /// </summary>
    public static JObject SelectEldeTiaFolder(this JObject document, string folder) =>
        document.GetValue(folder, StringComparison.OrdinalIgnoreCase) as JObject ?? new JObject();

    /// <summary>
    /// The entry's property name, which is its key in the folder.
    /// </summary>
    public static string NoNameCaseKey(this JToken token) => token is JProperty property ? property.Name : token.Path;
}
