/*
 * A project context that discards every log and error report and returns null for source control
 * and execution contexts. Its extraction context uses the same save modes as ProjectContext but
 * takes its client policy from NullSettings with a null logger. Each instance gets a fresh
 * operation id.
 */
using NuGet.Common;
using NuGet.Packaging;
using NuGet.ProjectManagement;
using System.Xml.Linq;
using ExecutionContext = NuGet.ProjectManagement.ExecutionContext;

namespace EldeTia.PackageManager;

/// <summary>
/// Represents the execution context for a NuGet operation.
/// </summary>
internal sealed class SimpleProjectContext : INuGetProjectContext
{
    public ISourceControlManagerProvider SourceControlManagerProvider => null;

    public ExecutionContext ExecutionContext => null;

    /// <summary>
    /// The initializer runs once for each instance; because NullSettings holds no configuration, no
    /// signing settings from config files reach the policy.
    /// </summary>
    public PackageExtractionContext PackageExtractionContext { get; set; }
        = new PackageExtractionContext(
            packageSaveMode: NuGet.Packaging.PackageSaveMode.Defaultv3,
            xmlDocFileSaveMode: NuGet.Packaging.XmlDocFileSaveMode.None,
            clientPolicyContext: NuGet.Packaging.Signing.ClientPolicyContext.GetClientPolicy(
                NuGet.Configuration.NullSettings.Instance,
                logger: NullLogger.Instance),
            logger: NullLogger.Instance);

    public XDocument? OriginalPackagesConfig { get; set; }

    public NuGetActionType ActionType { get; set; }

    /// <summary>
    /// A new Guid is drawn for each instance, unlike ProjectContext, where it stays empty until
    /// assigned.
    /// </summary>
    public Guid OperationId { get; set; } = Guid.NewGuid();

    public void Log(MessageLevel level, string message, params object?[] args)
    {
    } // Log()

    public void Log(ILogMessage message)
    {
    } // Log()

    public void ReportError(string message)
    {
    } // ReportError()

    public void ReportError(ILogMessage message)
    {
    } // ReportError()

    public FileConflictAction ResolveFileConflict(string message)
    {
        // Conflicts are answered with PromptUser, whereas ProjectContext answers IgnoreAll.
        return FileConflictAction.PromptUser;
    } // ResolveFileConflict()
} // class SimpleProjectContext
