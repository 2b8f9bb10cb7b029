// Stands in for NuGet.PackageManagement.ResolutionContext (NuGet.PackageManagement package): how dependency versions
// are chosen during an install (listing is not known to a find-by-id source, so includeUnlisted changes nothing).
using NuGet.Resolver;

namespace NuGet.PackageManagement;

public class ResolutionContext
{
    public ResolutionContext(DependencyBehavior dependencyBehavior, bool includePrelease, bool includeUnlisted, VersionConstraints versionConstraints)
    {
        DependencyBehavior = dependencyBehavior;
        IncludePrerelease = includePrelease;
        VersionConstraints = versionConstraints;
    }

    public DependencyBehavior DependencyBehavior { get; }

    public bool IncludePrerelease { get; }

    public VersionConstraints VersionConstraints { get; }
}
