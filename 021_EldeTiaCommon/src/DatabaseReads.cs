namespace EldeTia.Common;

/// <summary>
/// The deadline every vendor schema and data read runs under.
/// </summary>
public static class DatabaseReads
{
    public const int CommandTimeoutSeconds = 600;
}
