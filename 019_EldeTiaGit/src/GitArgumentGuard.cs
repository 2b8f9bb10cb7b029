using System;
using System.Linq;
using System.Text;

namespace EldeTia.Git;

/// <summary>
/// Guards applied to values handed to git as arguments.
/// </summary>
internal static class GitArgumentGuard
{
    /// <summary>
    /// Rejects a value git would hand back as an option rather than use as
    /// data. <c>null</c> and empty are not refused here.
    /// </summary>
    public static void RejectFlagLike(string? value, string paramName)
    {
        // Only the first character matters, since git reads a leading '-' as an option. Null and
        // empty pass through for callers that allow them.
        if (!string.IsNullOrEmpty(value) && value[0] == '-')
        {
            throw new ArgumentException(
                "Value must not start with '-' (would be interpreted as a git flag).",
                paramName);
        }
    }

    /// <summary>
    /// Rejects a value that is not safe to hand to git as a single argument:
    /// empty, leading <c>-</c>, or holding whitespace or a control character.
    /// Catching here gives a clean <see cref="ArgumentException"/> naming
    /// the parameter and the bad value, instead of a confusing process
    /// exit deep inside git.
    /// </summary>
    public static void RejectUnsafeName(string value, string paramName)
    {
        // Unlike RejectFlagLike, null and empty are refused here.
        ArgumentException.ThrowIfNullOrEmpty(value, paramName);
        RejectFlagLike(value, paramName);

        foreach (var ch in value)
        {
            // Uses Unicode rules, so non-breaking spaces, tabs and newlines are all refused.
            if (char.IsWhiteSpace(ch) || char.IsControl(ch))
            {
                throw new ArgumentException(
                    $"'{Printable(value)}' is not a name git can be given: " +
                    $"it holds whitespace or a control character.",
                    paramName);
            }
        }
    }

    /// <summary>
    /// Refuses a branch name for which <c>GitBranchName.Problem</c> reports
    /// a problem, with an error that names the parameter and the bad value.
    /// </summary>
    public static void ValidateBranchName(string name, string paramName)
    {
        // A null result means the name is acceptable.
        var problem = GitBranchName.Problem(name);
        if (problem != null)
        {
            throw new ArgumentException(
                $"'{Printable(name)}' is not a valid branch name: {problem}.", paramName);
        }
    }

    private static string Printable(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsControl(ch)) sb.Append($"\\u{(int)ch:x4}");
            else sb.Append(ch);
        }
        return sb.ToString();
    }
}
