/*
 * Keys for application settings: last-used directories and files, TFS and SVN version control
 * options, window placement, and external tool and trace settings.
 */
namespace EldeTia.UI.Services.Workspace
{
    /// <summary>
    /// Application properties
    /// </summary>
    public enum ApplicationProperty
    {
        /// <summary>
        /// Values count up from zero in this order, so adding a member anywhere but the end changes
        /// the number of each member after it.
        /// </summary>
        LastSavedConsole,
        LastOpenedDeployFile,
        LastSavedDeployDirectory,
        LastSavedDeployScriptDirectory,
        LastSavedReleaseNoteDirectory,
        LastSavedBackOutDirectory,
        WorkspaceDirectory,
        TemplateDirectory,
        VersionControlType,
        VersionControlTfsUrl,
        VersionControlTfsCollection,
        VersionControlTfsPath,
        VersionControlTfsBackOutPath,
        VersionControlTfsAuthentication,
        VersionControlTfsUserName,
        VersionControlTfsPassword,
        VersionControlSvnUrl,
        VersionControlSvnPath,
        VersionControlSvnAuthentication,
        VersionControlSvnBackOutPath,
        VersionControlSvnLabelPath,
        VersionControlSvnUserName,
        VersionControlSvnPassword,
        /// <summary>
        /// Window placement as left, top, height and width, plus whether the window is maximised.
        /// </summary>
        AppPositionLeft,
        AppPositionTop,
        AppPositionHeight,
        AppPositionWidth,
        AppIsMaximised,
        TraceFilePath,
        CompareBaseDirectoryPath,
        ExternalCompare,
        /// <summary>
        /// Each external tool has a flag entry, a command entry and a parameters entry.
        /// </summary>
        ExternalCompareCommand,
        ExternalCompareParameters,
        ExternalSqlEditor,
        ExternalSqlEditorCommand,
        ExternalSqlEditorParameters,
        ExternalXmlEditor,
        ExternalXmlEditorCommand,
        ExternalXmlEditorParameters,
        CheckRemoteBuildFiles
    }
}
