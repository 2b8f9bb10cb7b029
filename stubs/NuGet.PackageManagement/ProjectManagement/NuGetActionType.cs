// Stands in for NuGet.ProjectManagement.NuGetActionType (NuGet.PackageManagement package).
namespace NuGet.ProjectManagement;

public enum NuGetActionType
{
    Install
}
