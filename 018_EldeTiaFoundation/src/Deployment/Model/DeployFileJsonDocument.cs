/*
 * The top level of a JSON deployment file, mapped by System.Text.Json through lowercase property
 * names; a missing key leaves null, or 0 for Version.
 */
using System.Text.Json.Serialization;

namespace EldeTia.Foundation.Deployment.Model;

/// <summary>
/// The JSON deployment file as written.
/// </summary>
internal sealed class DeployFileJsonDocument
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("vcsType")]
    public string? VcsType { get; set; }

    [JsonPropertyName("workingBranch")]
    public string? WorkingBranch { get; set; }

    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    /// <summary>
    /// Null when the file has no "items" key, not an empty list.
    /// </summary>
    [JsonPropertyName("items")]
    public List<DeployFileJsonItem>? Items { get; set; }
}
