/*
 * Answer to a prompt about uncommitted changes: cancel, auto-commit or continue.
 */
namespace EldeTia.Client.Views;

public enum ReleaseUncommittedPromptResult
{
    Cancel,
    AutoCommit,
    Continue
}
