// Stands in for NuGet.ProjectManagement.ISourceControlManagerProvider (NuGet.PackageManagement package); the callers
// only name the type and supply none.
namespace NuGet.ProjectManagement;

public interface ISourceControlManagerProvider
{
}
