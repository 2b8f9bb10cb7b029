// Stands in for NuGet.ProjectManagement.ExecutionContext (NuGet.PackageManagement package); the callers only name
// the type and supply none.
namespace NuGet.ProjectManagement;

public abstract class ExecutionContext
{
}
