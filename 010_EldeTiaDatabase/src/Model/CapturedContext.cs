namespace EldeTia.Database.Model;

/// <summary>What a capture records about one template beyond its rows.</summary>
public sealed class CapturedContext
{
    public string? LicensedTo { get; set; }

    public string? DatabaseContextName { get; set; }

    public List<CapturedSchemaTable> LookupSchemas { get; } = [];
}
