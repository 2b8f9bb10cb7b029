// Stands in for the item/version specs and requests of Microsoft.TeamFoundation.VersionControl.Client (TFS client
// library): ItemSpec, GetRequest, VersionSpec and its kinds, LabelItemSpec.
namespace Microsoft.TeamFoundation.VersionControl.Client;

public class ItemSpec
{
    public ItemSpec(string item, RecursionType recursionType)
    {
        Item = item;
        RecursionType = recursionType;
    }

    public string Item { get; }
    public RecursionType RecursionType { get; }
}

public class GetRequest
{
    public GetRequest(ItemSpec itemSpec, VersionSpec versionSpec)
    {
        ItemSpec = itemSpec;
        VersionSpec = versionSpec;
    }

    public GetRequest(string item, RecursionType recursionType, VersionSpec versionSpec)
        : this(new ItemSpec(item, recursionType), versionSpec)
    {
    }

    public ItemSpec ItemSpec { get; }
    public VersionSpec VersionSpec { get; }
}

public abstract class VersionSpec
{
    public static VersionSpec Latest { get; } = new LatestVersionSpec();
}

public sealed class LatestVersionSpec : VersionSpec
{
}

public sealed class ChangesetVersionSpec : VersionSpec
{
    public ChangesetVersionSpec(int changeset) => ChangesetId = changeset;

    public int ChangesetId { get; }
}

public sealed class WorkspaceVersionSpec : VersionSpec
{
    public WorkspaceVersionSpec(string name, string ownerName)
    {
        Name = name;
        OwnerName = ownerName;
    }

    public string Name { get; }
    public string OwnerName { get; }
}

public class LabelItemSpec
{
    public LabelItemSpec(ItemSpec itemSpec, VersionSpec version, bool exclude)
    {
        ItemSpec = itemSpec;
        Version = version;
        Exclude = exclude;
    }

    public ItemSpec ItemSpec { get; }
    public VersionSpec Version { get; }
    public bool Exclude { get; }
}
