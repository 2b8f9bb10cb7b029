// Stands in for NuGet.PackageManagement.VersionConstraints (NuGet.PackageManagement package): which parts of an
// already installed version a dependency must keep.
namespace NuGet.PackageManagement;

[Flags]
public enum VersionConstraints
{
    ExactMajor = 1,
    ExactMinor = 2
}
