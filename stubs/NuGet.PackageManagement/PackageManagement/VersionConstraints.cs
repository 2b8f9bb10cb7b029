// Stands in for NuGet.PackageManagement.VersionConstraints (NuGet.PackageManagement package): which parts of an
// already installed version a dependency must keep.
namespace NuGet.PackageManagement;

[Flags]
public enum VersionConstraints
{
    None = 0,
    ExactMajor = 1,
    ExactMinor = 2,
    ExactPatch = 4,
    ExactRelease = 8
}
