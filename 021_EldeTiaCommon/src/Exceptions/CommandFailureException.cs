namespace EldeTia.Common;

/// <summary>
/// A command-line program ran but exited with a failure code; carries its exit code and error output.
/// </summary>
public class CommandFailureException(string message, int exitCode, string? standardError) : EldeTia.Common.Exceptions.EldeTiaException(message)
{
    public int ExitCode { get; } = exitCode;
    public string? StandardError { get; } = standardError;
}
