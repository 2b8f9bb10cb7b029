using LiteDB;
using System.Text.Json.Serialization;

namespace EldeTia.Repository.Model;

/// <summary>
/// A stored database script component: one file under components/&lt;Category&gt;, keyed by category, file name and variant.
/// </summary>
public class SqlComponent : ISqlComponent
{
    public SqlComponent() { }

    public SqlComponent(string category, string name) : this(category, name, false) { }

    public SqlComponent(string category, string name, bool isPersonal)
    {
        Category = category;
        Name = name;
        IsPersonal = isPersonal;
        FileName = FileNameOf(name);
    }

    /// <summary>
    /// The key folds category, file name and variant together, so the same file name in the other variant is another row.
    /// Category and file name are joined by "_", trimmed and lower-cased, the form the client keys components and basket items by.
    /// </summary>
    public static string BuildId(string category, string fileName, bool isPersonal)
        => (isPersonal ? "personal:" : string.Empty) + (category + "_" + fileName).Trim().ToLowerInvariant();

    /// <summary>
    /// The file name the naming rules in force give a component name.
    /// </summary>
    public static string FileNameOf(string name)
        => EldeTia.Common.Utils.FileNameFormatter.Instance.Format(name) + ".sql";

    [BsonId]
    [JsonIgnore]
    public string Id => BuildId(Category, FileName, IsPersonal);

    public string Category { get; private set; }

    public string Name { get; private set; }

    public bool IsPersonal { get; private set; }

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
    public Dictionary<string, string> Variables { get; set; } = new();
    public string? VariablesSourceConnection { get; set; }

    [BsonIgnore]
    [JsonPropertyName("workspace_relative_path")]
    public string RelativeFileName => Path.Combine(Category ?? string.Empty, FileName ?? string.Empty);

    // Grid state of the component view, not stored.
    [BsonIgnore] public bool IsInBasket { get; set; }
    [BsonIgnore] public string? FileStatus { get; set; }
    [BsonIgnore] public bool HasError { get; set; }
    [BsonIgnore] public string? ErrorMessage { get; set; }
    [BsonIgnore] public bool HasWarning { get; set; }
    [BsonIgnore] public string? WarningMessage { get; set; }
    [BsonIgnore] public bool HasDraft { get; set; }
}
