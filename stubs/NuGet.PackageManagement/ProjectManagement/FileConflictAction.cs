// Stands in for NuGet.ProjectManagement.FileConflictAction (NuGet.PackageManagement package).
namespace NuGet.ProjectManagement;

public enum FileConflictAction
{
    Ignore,
    IgnoreAll,
    PromptUser
}
