using EldeTia.Common;

namespace EldeTia.Database.Services;

/// <summary>What an artifact is inflated for, and where shared definitions are read from.</summary>
public sealed class ArtifactInflationOptions
{
    /// <summary>The vendor the artifact is inflated for.</summary>
    public DatabaseVendor TargetVendor { get; init; }

    /// <summary>Source of the shared definitions a data document may point at.</summary>
    public IDefinitionSource? Definitions { get; init; }
}
