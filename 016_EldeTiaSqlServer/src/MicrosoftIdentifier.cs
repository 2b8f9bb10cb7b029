using System.Text.RegularExpressions;

namespace EldeTia.SqlServer;

internal static partial class MicrosoftIdentifier
{
	/// <devdoc>
	///		<para>Accepts only simple unbracketed ASCII identifiers (e.g. dbo_Users_Id, Id, table_a).</para>
	///	</devdoc>
	[GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]{0,127}$")]
	private static partial Regex SafeRegex();

	public static void Validate(string identifier, string paramName)
	{
		// Only the trimmed text must match, so surrounding whitespace passes. The caller still
		// holds the untrimmed string, and the pattern allows 1 to 128 characters.
		if (string.IsNullOrWhiteSpace(identifier) || !SafeRegex().IsMatch(identifier.Trim()))
			throw new ArgumentException("Invalid SQL Server identifier: " + identifier, paramName);
	}
}
