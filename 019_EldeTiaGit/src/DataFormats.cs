namespace EldeTia.Git;

/// <summary>
/// Tells the project's data files (scripts, data documents, templates and deployment files) by extension.
/// </summary>
public static class DataFormats
{
    public static DataFileFormat GetProjectDataFileFormat(string filePath) => Path.GetExtension(filePath).ToLowerInvariant() switch
    {
        ".sql" => DataFileFormat.Sql,
        ".json" => DataFileFormat.Json,
        ".xml" => DataFileFormat.Xml,
        _ => DataFileFormat.Unknown
    };
}
