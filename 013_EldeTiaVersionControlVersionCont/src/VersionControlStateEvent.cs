namespace EldeTia.VersionControl.VersionControl;

/// <summary>
/// Asks listeners to re-read the session's state (validity, branches).
/// </summary>
public class VersionControlStateEvent(bool isValid)
{
    public bool IsValid { get; } = isValid;
}
