/*
 * One JSON deployment item as written, with every field nullable so that a missing key reads as
 * null.
 */
using System.Text.Json.Serialization;

namespace EldeTia.Foundation.Deployment.Model;

/// <summary>
/// One item of the JSON deployment file as written.
/// </summary>
internal sealed class DeployFileJsonItem
{
    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("baseline")]
    public string? Baseline { get; set; }

    /// <summary>
    /// Nullable so that a missing key stays distinct from false.
    /// </summary>
    [JsonPropertyName("triggered")]
    public bool? Triggered { get; set; }

    /// <summary>
    /// Kept as a string, so no date parsing happens during deserialization.
    /// </summary>
    [JsonPropertyName("checkinDateTime")]
    public string? CheckinDateTime { get; set; }

    [JsonPropertyName("variables")]
    public string? Variables { get; set; }

    [JsonPropertyName("template")]
    public string? Template { get; set; }
}
