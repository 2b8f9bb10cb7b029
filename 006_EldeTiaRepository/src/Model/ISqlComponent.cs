using LiteDB;
using System.Text.Json.Serialization;

namespace EldeTia.Repository.Model;

public interface ISqlComponent
{
    /// <summary>
    /// Auto generated unique identifier in GUID Format
    /// </summary>
    [BsonId]
    [JsonIgnore]
    public string Id { get; }

    public string Category { get; }

    public string Name { get; }
    /// <summary>
    /// Settable while Category and Name are not, so ReconcileNaming can move FileName to match
    /// Name.
    /// </summary>
    public string FileName { get; set; }
    
    public string VersionStatus { get; set; }
    public DateTime? ExtractedDate { get; set; }
    public string? ExtractedFrom { get; set; }
    public DateTime? UpdatedDate { get; set; }
    public string? ContentHash { get; set; }
    public long ContentSize { get; set; }
    public string? DatabaseStatus { get; set; }

    public string? DefinitionId { get; set; }
    public string? TemplateName { get; set; }
    public Dictionary<string,string>? Variables { get; set; }
    /// <summary>
    /// A physical SQL component file is represented by workspace_relative_path at the repository model boundary.
    /// This DTO projects that model while retaining the existing FileName member for compatibility.
    /// </summary>
    [JsonPropertyName("workspace_relative_path")]
    public string RelativeFileName
    {
        // No setter: JSON writes this path as workspace_relative_path, and only FileName changes
        // it.
        get => FileName;
    }
}
