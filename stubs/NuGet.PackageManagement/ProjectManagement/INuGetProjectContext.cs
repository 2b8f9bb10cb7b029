// Stands in for NuGet.ProjectManagement.INuGetProjectContext (NuGet.PackageManagement package): what a package
// operation reports to and asks of its caller.
using NuGet.Common;
using NuGet.Packaging;

namespace NuGet.ProjectManagement;

public interface INuGetProjectContext
{
    void Log(MessageLevel level, string message, params object[] args);

    void Log(ILogMessage message);

    PackageExtractionContext PackageExtractionContext { get; set; }

    NuGetActionType ActionType { get; set; }
}
