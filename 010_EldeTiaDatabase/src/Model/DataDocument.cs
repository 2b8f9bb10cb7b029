using System.Text.Json.Nodes;
using EldeTia.Common;

namespace EldeTia.Database.Model;

/// <summary>
/// One component's captured rows with the definition of the tables they came from; written to
/// and read from text by DataDocumentSerializer.
/// </summary>
public sealed class DataDocument
{
    /// <summary>The newest format this version writes and reads.</summary>
    public const int CurrentFormatVersion = 4;

    /// <summary>The first format whose documents may point at a shared definition.</summary>
    public const int FirstSharingFormatVersion = 3;

    public const int SharedDefinitionFormatVersion = FirstSharingFormatVersion;

    /// <summary>Whether a document of this format version may name a shared definition.</summary>
    public static bool MayShareDefinition(int formatVersion) =>
        formatVersion is >= FirstSharingFormatVersion and <= CurrentFormatVersion;

    public int FormatVersion { get; set; } = CurrentFormatVersion;

    public DataDocumentOperation Operation { get; set; }

    public bool Reversal { get; set; }

    public string Category { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>The script file name the document inflates to; null takes it from the name.</summary>
    public string? FileName { get; set; }

    public Dictionary<string, string> Variables { get; set; } = [];

    /// <summary>The template's file name.</summary>
    public string Template { get; set; } = string.Empty;

    public int TemplateVersion { get; set; }

    public string? StructuralFingerprint { get; set; }

    /// <summary>The template structure verbatim; null where the document carries none.</summary>
    public JsonObject? TemplateScript { get; set; }

    public string? SourceVendor { get; set; }

    public string? LicensedTo { get; set; }

    public string? TargetDatabaseExpression { get; set; }

    public string? DatabaseContextName { get; set; }

    public DataDocumentChecksum? Checksum { get; set; }

    /// <summary>Why a document that should carry a checksum carries none; not written.</summary>
    public string? ChecksumWarning { get; set; }

    public DataDocumentChangeset? Changeset { get; set; }

    public List<DataDocumentTable> Tables { get; set; } = [];

    /// <summary>Whether the document was captured from a database of this vendor.</summary>
    public bool IsCapturedFrom(DatabaseVendor vendor) =>
        string.Equals(SourceVendor, vendor.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The schemas of the lookup tables the template reads; null where there are none.</summary>
    public List<DataDocumentSchemaTable>? LookupSchemas { get; set; }
}
