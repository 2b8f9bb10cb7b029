/*
 * Adapts NuGet's project-context callbacks to a NuGet.Common logger. Both Log overloads pick the
 * logger method that matches the message level. Error reports and file conflicts are passed
 * through those overloads. The constructor builds the package extraction context once, using the
 * client signing policy read from the given settings. SourceControlManagerProvider and
 * ExecutionContext have no setter and are never assigned, so they stay null.
 */
using System.Xml.Linq;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Packaging;
using NuGet.Packaging.Signing;
using NuGet.ProjectManagement;
using ILogger = NuGet.Common.ILogger;
using ExecutionContext = NuGet.ProjectManagement.ExecutionContext;

namespace EldeTia.PackageManager;

/// <summary>
/// Represents the execution context for a NuGet operation.
/// </summary>
public class ProjectContext : INuGetProjectContext
{
    private readonly ILogger Logger;

    public ProjectContext(ISettings settings, ILogger logger)
    {
        Logger = logger;
        // The signing policy comes from the supplied settings, so extraction follows whatever
        // trust rules those settings hold.
        ClientPolicyContext clientPolicyContext = ClientPolicyContext.GetClientPolicy(settings, logger);

        // Defaultv3 keeps the nupkg, nuspec and extracted files, and XmlDocFileSaveMode.None
        // leaves XML doc files unchanged.
        PackageExtractionContext = new PackageExtractionContext(
            PackageSaveMode.Defaultv3,
            XmlDocFileSaveMode.None,
            clientPolicyContext,
            logger);
    } // ctor

    public void Log(MessageLevel level, string message, params object?[] args)
    {
        // The message is a composite format string; for example "{0} added" with args ["Foo"]
        // gives "Foo added".
        string messageStr = string.Format(message, args);

        switch (level)
        {
            case MessageLevel.Info:
                Logger.LogInformation(messageStr);
                break;

            case MessageLevel.Warning:
                Logger.LogWarning(messageStr);
                break;

            case MessageLevel.Debug:
                Logger.LogDebug(messageStr);
                break;

            case MessageLevel.Error:
                Logger.LogError(messageStr);
                break;

            // Any MessageLevel without its own case is logged as an information summary.
            default:
                Logger.LogInformationSummary(messageStr);
                break;
        } // switch
    } // Log()

    public FileConflictAction ResolveFileConflict(string message)
    {
        // Passing the text as an argument to "{0}" stops braces inside it from being read as
        // format items.
        Log(MessageLevel.Warning, "{0}", message);
        // IgnoreAll keeps existing files for this conflict and for any later ones without asking
        // again.
        return FileConflictAction.IgnoreAll;
    } // ResolveFileConflict()

    public void ReportError(string message)
    {
        Log(MessageLevel.Error, "{0}", message);
    }

    public void Log(ILogMessage message)
    {
        // An empty string stands in if ToString returns null.
        string messageStr = message.ToString() ?? string.Empty;

        switch (message.Level)
        {
            case LogLevel.Debug:
                Logger.LogDebug(messageStr);
                break;

            case LogLevel.Verbose:
                Logger.LogVerbose(messageStr);
                break;

            case LogLevel.Information:
                Logger.LogInformation(messageStr);
                break;

            case LogLevel.Minimal:
                Logger.LogMinimal(messageStr);
                break;

            case LogLevel.Warning:
                Logger.LogWarning(messageStr);
                break;

            case LogLevel.Error:
                Logger.LogError(messageStr);
                break;
        } // switch
    } // Log()

    public void ReportError(ILogMessage message)
    {
        // The error is logged at the message's own Level rather than being forced to Error.
        Log(message);
    }

    /// <summary>
    /// The property is settable, so callers can replace the context built in the constructor.
    /// </summary>
    public PackageExtractionContext PackageExtractionContext
    {
        get;
        set;
    } // PackageExtractionContext

    public ISourceControlManagerProvider SourceControlManagerProvider { get; }

    public ExecutionContext ExecutionContext { get; }

    public XDocument? OriginalPackagesConfig { get; set; }

    public NuGetActionType ActionType { get; set; }

    /// <summary>
    /// Stays Guid.Empty unless a caller assigns it.
    /// </summary>
    public Guid OperationId { get; set; }
}
