namespace EldeTia.Foundation;

/// <summary>
/// What a database connection dialog is opened for.
/// </summary>
public enum UsageMode
{
    None,
    WorkSpace,
    Online,
    Deployment,
    Run,
    Legacy
}
