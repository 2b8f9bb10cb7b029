/*
 * Adapts NuGet's INuGetProjectContext callbacks to a Microsoft.Extensions.Logging logger. Each Log
 * or ReportError call is written as one entry at the matching level, with its text passed as the
 * "{Message}" argument, and every file conflict is answered with Ignore. The properties only hold
 * what callers assign, and no method here reads them.
 */
using Microsoft.Extensions.Logging;
using NuGet.Packaging;
using NuGet.ProjectManagement;
using System.Xml.Linq;

namespace EldeTia.Tools.Helpers;

public class NugetProjectContext : INuGetProjectContext
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public PackageExtractionContext PackageExtractionContext { get; set; }

    /// <summary>
    /// This is get-only with no assignment in this class, so it and ExecutionContext read as null.
    /// </summary>
    public ISourceControlManagerProvider SourceControlManagerProvider { get; }

    public NuGet.ProjectManagement.ExecutionContext ExecutionContext { get; }

    public XDocument OriginalPackagesConfig { get; set; }

    public NuGetActionType ActionType { get; set; }

    public Guid OperationId { get; set; }

    /// <summary>
    /// With args, the message is a composite format string formatted with the invariant culture:
    /// "Added {0}" with ["pkg"] gives "Added pkg". A placeholder index beyond the args makes
    /// string.Format throw FormatException.
    /// </summary>
    public void Log(MessageLevel level, string message, params object[] args)
    {
        // A message with no args is used as is, so literal braces in it are kept.
        var logMessage = args == null || args.Length == 0
            ? message
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, message, args);
        switch (level)
        {
            case MessageLevel.Debug:
                // Passing the text as the {Message} argument keeps braces in it from being read as
                // template placeholders.
                _logger.LogDebug("{Message}", logMessage);
                break;
            case MessageLevel.Info:
                _logger.LogInformation("{Message}", logMessage);
                break;
            case MessageLevel.Warning:
                _logger.LogWarning("{Message}", logMessage);
                break;
            case MessageLevel.Error:
                _logger.LogError("{Message}", logMessage);
                break;
        }
    }

    public void Log(NuGet.Common.ILogMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // NuGet levels with no case here, such as Verbose and Minimal, fall through the switch and
        // are not logged.
        switch (message.Level)
        {
            case NuGet.Common.LogLevel.Debug:
                _logger.LogDebug("{Message}", message.Message);
                break;
            case NuGet.Common.LogLevel.Information:
                _logger.LogInformation("{Message}", message.Message);
                break;
            case NuGet.Common.LogLevel.Warning:
                _logger.LogWarning("{Message}", message.Message);
                break;
            case NuGet.Common.LogLevel.Error:
                _logger.LogError("{Message}", message.Message);
                break;
        }
    }

    public void ReportError(string message)
    {
        _logger.LogError("{Message}", message);
    }

    public void ReportError(NuGet.Common.ILogMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        _logger.LogError("{Message}", message.Message);
    }

    public FileConflictAction ResolveFileConflict(string message)
    {
        return FileConflictAction.Ignore;
    }
}
