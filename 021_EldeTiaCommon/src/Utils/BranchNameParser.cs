using System.Text.RegularExpressions;

namespace EldeTia.Common.Utils;

/// <summary>
/// Finds the work item a branch is named after, e.g. "feature/PROJ-123-login" or "bugfix/4711_crash".
/// </summary>
public static class BranchNameParser
{
    /// <summary>
    /// Tried in order after the caller's pattern: a Jira-style key, then a number standing as a whole part of the name.
    /// </summary>
    private static readonly Regex[] KnownPatterns =
    [
        new(@"(?<![A-Za-z0-9])[A-Z][A-Z0-9]+-\d+(?![0-9])"),
        new(@"(?<=^|[/_\-.])\d+(?=$|[/_\-.])")
    ];

    /// <summary>
    /// The match of pattern (its first group when it has one), else of the known patterns; null when none matches.
    /// </summary>
    public static string? ExtractWorkItemReference(string? branchName, string? pattern)
    {
        if (string.IsNullOrWhiteSpace(branchName)) return null;

        if (!string.IsNullOrWhiteSpace(pattern))
        {
            var match = Regex.Match(branchName, pattern);
            if (match.Success) return match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : match.Value;
        }

        return KnownPatterns.Select(known => known.Match(branchName)).FirstOrDefault(m => m.Success)?.Value;
    }
}
