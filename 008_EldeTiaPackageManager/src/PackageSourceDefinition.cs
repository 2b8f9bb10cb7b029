namespace EldeTia.PackageManager;

/// <summary>
/// One feed to search, with the tags a result must carry (null or empty keeps every result).
/// </summary>
public class PackageSourceDefinition
{
    public PackageSourceDefinition(string source, List<string>? tagFilters)
    {
        Source = source;
        TagFilters = tagFilters;
    }

    public string Source { get; }

    public List<string>? TagFilters { get; }
}
