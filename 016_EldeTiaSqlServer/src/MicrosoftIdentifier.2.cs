using System.Text.RegularExpressions;

namespace EldeTia.SqlServer;

/// <summary>
/// A bare SQL Server identifier: a letter or underscore, then up to 127 letters, digits and underscores.
/// </summary>
internal static partial class MicrosoftIdentifier
{
    /// <summary>
    /// The {0,127} repeat caps the name at 128 characters in total.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]{0,127}$")]
    private static partial Regex SafeRegex();

    /// <summary>
    /// Validates that an identifier is a bare SQL Server identifier (a letter or underscore, then up to
    /// 127 letters, digits and underscores).
    /// </summary>
    /// <exception cref="ArgumentException">The identifier is empty or not a bare SQL Server identifier.</exception>
    public static void Validate(string identifier, string paramName)
    {
        // Surrounding whitespace is trimmed before matching, so " Name " passes; the untrimmed
        // text is what appears in the exception message.
        if (string.IsNullOrWhiteSpace(identifier) || !SafeRegex().IsMatch(identifier.Trim()))
        {
            throw new ArgumentException($"Invalid SQL Server identifier: {identifier}", paramName);
        }
    }
}
