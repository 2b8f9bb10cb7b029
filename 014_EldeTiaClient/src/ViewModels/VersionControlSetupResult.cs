namespace EldeTia.Client.ViewModels;

/// <summary>
///     Indicates which version control system was set up for a brand-new project.
/// </summary>
public enum VersionControlSetupResult
{
    /// <summary>
    /// None and Skipped are different outcomes of the setup.
    /// </summary>
    None,
    GitInitialized,
    TfvcCreated,
    Skipped
}
