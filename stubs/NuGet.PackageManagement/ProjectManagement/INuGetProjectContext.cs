// Stands in for NuGet.ProjectManagement.INuGetProjectContext (NuGet.PackageManagement package): what a package
// operation reports to and asks of its caller.
using System.Xml.Linq;
using NuGet.Common;
using NuGet.Packaging;

namespace NuGet.ProjectManagement;

public interface INuGetProjectContext
{
    void Log(MessageLevel level, string message, params object[] args);

    void Log(ILogMessage message);

    void ReportError(string message);

    void ReportError(ILogMessage message);

    FileConflictAction ResolveFileConflict(string message);

    PackageExtractionContext PackageExtractionContext { get; set; }

    ISourceControlManagerProvider SourceControlManagerProvider { get; }

    ExecutionContext ExecutionContext { get; }

    XDocument OriginalPackagesConfig { get; set; }

    NuGetActionType ActionType { get; set; }

    Guid OperationId { get; set; }
}
