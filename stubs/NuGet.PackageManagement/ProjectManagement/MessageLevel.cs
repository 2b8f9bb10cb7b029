// Stands in for NuGet.ProjectManagement.MessageLevel (NuGet.PackageManagement package).
namespace NuGet.ProjectManagement;

public enum MessageLevel
{
    Info,
    Warning,
    Debug,
    Error
}
