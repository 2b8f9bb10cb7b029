/*
 * Accepts a name only if it is a letter or underscore followed by up to 127 letters, digits, '_',
 * '$' or '#'. Validate throws ArgumentException when a name fails this check.
 */
using System.Text.RegularExpressions;

namespace EldeTia.Oracle;

internal static partial class OracleIdentifier {
    [GeneratedRegex(@"^[a-zA-Z_][a-zA-Z0-9_$#]{0,127}$")]
    private static partial Regex SafeRegex();

    public static bool IsValid(string identifier) =>
        !string.IsNullOrWhiteSpace(identifier) && SafeRegex().IsMatch(identifier);

    public static void Validate(string identifier, string paramName) {
        if(!IsValid(identifier))
            throw new ArgumentException($"Invalid Oracle identifier: {identifier}", paramName);
    }
}
