// Stands in for NuGet.ProjectManagement.FolderNuGetProject (NuGet.PackageManagement package): a packages folder laid
// out as <Id>.<Version>/<Id>.<Version>.nupkg, through NuGet.Packaging's PackagePathResolver.
using NuGet.Packaging;
using NuGet.Packaging.Core;

namespace NuGet.ProjectManagement;

public class FolderNuGetProject
{
    public FolderNuGetProject(string root)
    {
        Root = root;
        PackagePathResolver = new PackagePathResolver(root);
    }

    internal string Root { get; }

    internal PackagePathResolver PackagePathResolver { get; }

    /// <summary>
    /// The path of the installed .nupkg, or null when the package is not in the folder.
    /// </summary>
    public string GetInstalledPackageFilePath(PackageIdentity packageIdentity)
    {
        return PackagePathResolver.GetInstalledPackageFilePath(packageIdentity);
    }

    internal bool PackageExists(PackageIdentity packageIdentity)
    {
        return !string.IsNullOrEmpty(GetInstalledPackageFilePath(packageIdentity));
    }
}
