using System.Text.RegularExpressions;

namespace EldeTia.Oracle;

/// <summary>
/// Classifies an Oracle statement that commits when it completes: DDL, written directly
/// or run through <c>EXECUTE IMMEDIATE</c>. A private temporary table is exempt.
/// </summary>
internal static partial class OracleDdl
{
    // A private temporary table's name carries this prefix; a "DROP TABLE" of one does not commit.
    private const string PrivateTemporaryPrefix = "ORA$PTT_";

    /// <summary>
    /// Anchored at the start, so leading comments must be removed first. "CREATE OR REPLACE" also
    /// matches through CREATE.
    /// </summary>
    [GeneratedRegex(@"^(CREATE|ALTER|DROP|TRUNCATE|RENAME|GRANT|REVOKE|COMMENT|PURGE|FLASHBACK|ANALYZE|AUDIT|NOAUDIT)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DdlKeyword();

    /// <summary>
    /// Captures the literal only up to its first quote, so a statement text containing doubled
    /// quotes is cut short at that point.
    /// </summary>
    [GeneratedRegex(@"EXECUTE\s+IMMEDIATE\s*'([^']*)'", RegexOptions.IgnoreCase)]
    private static partial Regex ExecuteImmediate();

    /// <summary>
    /// Returns a one-line description of the commit the statement performs, or null
    /// when it commits nothing.
    /// </summary>
    public static string? CommittingDdl(string statement)
    {
        ArgumentNullException.ThrowIfNull(statement);

        // Only whole leading lines that are blank or start with "--" are skipped.
        var unwrapped = WithoutLeadingComments(statement);
        if (Commits(unwrapped)) {
            return Shortened(unwrapped);
        }

        foreach (Match match in ExecuteImmediate().Matches(unwrapped)) {
            var inner = match.Groups[1].Value.Trim();
            if (Commits(inner)) {
                return Shortened(inner);
            }
        }
        return null;
    }

    private static bool Commits(string text)
    {
        if (!DdlKeyword().IsMatch(text)) {
            return false;
        }
        // Whitespace is collapsed and case folded so "create   private temporary table" still
        // counts as exempt.
        var normalized = Regex.Replace(text, @"\s+", " ").ToUpperInvariant();
        if (normalized.StartsWith("CREATE PRIVATE TEMPORARY TABLE", StringComparison.Ordinal)) {
            return false;
        }
        // [10..] skips "DROP TABLE". An optional opening quote is also skipped, so DROP TABLE
        // "ora$ptt_x" is exempt.
        return !(normalized.StartsWith("DROP TABLE", StringComparison.Ordinal)
            && normalized[10..].TrimStart().TrimStart('"').StartsWith(PrivateTemporaryPrefix, StringComparison.Ordinal));
    }

    // Leading blank lines and comments are layout, not the statement.
    private static string WithoutLeadingComments(string statement)
        => string.Join('\n', statement.Split('\n').SkipWhile(line
            => line.Trim().Length == 0 || line.TrimStart().StartsWith("--", StringComparison.Ordinal))).Trim();

    private static string Shortened(string text)
    {
        var collapsed = Regex.Replace(text, @"\s+", " ").Trim();
        // Longer text keeps 77 characters plus "...", so the result is never more than 80
        // characters.
        return collapsed.Length > 80 ? collapsed[..77] + "..." : collapsed;
    }
}
