/*
 * Styles each log line in an AvaloniaEdit view according to what the line contains. ColorizeLine
 * runs the checks in a fixed order: separator, warning, error, executing script, completed script,
 * then INF/DAT count keywords. The first whole-line rule that matches styles the line and returns.
 * The script and count rules style only parts of the line, located through regex group indexes
 * that are shifted by the line's start offset. All brushes and regexes are static, so every
 * instance shares them.
 */
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Avalonia.Media;
using System.Text.RegularExpressions;

namespace EldeTia.Client.Views
{
	/// <summary>
	/// Colorizes log output based on severity level with the following colors:
	/// - Separator lines (5 or more '='): Yellow text
	/// - WRN (Warning): Yellow bold text
	/// - ERR (Error): Red background, white bold text
	/// - Executing/Completed Script: Colored bold keyword, white bold script name
	/// - INF/DAT (with Inserted/Updated/Deleted): Bold colored keywords with colored number spans
	/// </summary>
	public class LogColorizer : DocumentColorizingTransformer
	{
		private static readonly SolidColorBrush WarningBrush = new(Color.FromRgb(255, 255, 0));
		private static readonly SolidColorBrush ErrorBrush = new(Color.FromRgb(255, 255, 255));
		private static readonly SolidColorBrush ErrorBackgroundBrush = new(Color.FromRgb(255, 0, 0));
		private static readonly SolidColorBrush InsertedBrush = new(Color.FromRgb(0, 255, 0));
		private static readonly SolidColorBrush UpdatedBrush = new(Color.FromRgb(255, 200, 0));
		private static readonly SolidColorBrush DeletedBrush = new(Color.FromRgb(255, 80, 80));
		private static readonly SolidColorBrush ZeroNumberBrush = new(Color.FromRgb(0, 0xAC, 230));
		private static readonly SolidColorBrush NonZeroNumberBrush = new(Color.FromRgb(255, 0, 255));
		private static readonly SolidColorBrush SeparatorBrush = new(Color.FromRgb(255, 255, 0));
		private static readonly SolidColorBrush ExecutingScriptBrush = new(Color.FromRgb(100, 200, 255));
		private static readonly SolidColorBrush CompletedScriptBrush = new(Color.FromRgb(144, 238, 144));
		private static readonly SolidColorBrush ScriptNameBrush = new(Color.FromRgb(255, 255, 255));

		/// <summary>
		/// The level patterns match a bracketed time, optional fractional seconds, whitespace and
		/// the tag, such as "[12:03:45.123 WRN]". They are unanchored, so the tag can appear
		/// anywhere in the line.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex WarningPattern = new(
			@"\[\d\d:\d\d:\d\d(?:\.\d+)?\s+WRN\]",
			RegexOptions.Compiled);

		private static readonly System.Text.RegularExpressions.Regex ErrorPattern = new(
			@"\[\d\d:\d\d:\d\d(?:\.\d+)?\s+ERR\]",
			RegexOptions.Compiled);

		private static readonly System.Text.RegularExpressions.Regex InfoPattern = new(
			@"\[\d\d:\d\d:\d\d(?:\.\d+)?\s+INF\]",
			RegexOptions.Compiled);

		private static readonly System.Text.RegularExpressions.Regex DataPattern = new(
			@"\[\d\d:\d\d:\d\d(?:\.\d+)?\s+DAT\]",
			RegexOptions.Compiled);

		/// <summary>
		/// Case-insensitive; the colon and spaces are optional and group 1 captures the digits, so
		/// "inserted: 12" yields "12" and "Inserted12" yields "12".
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex InsertedPattern = new(
			@"Inserted\s*:?\s*(\d+)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private static readonly System.Text.RegularExpressions.Regex UpdatedPattern = new(
			@"Updated\s*:?\s*(\d+)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private static readonly System.Text.RegularExpressions.Regex DeletedPattern = new(
			@"Deleted\s*:?\s*(\d+)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// Matches any line that contains five consecutive '=' characters.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex SeparatorPattern = new(
			@"^.*={5,}.*$",
			RegexOptions.Compiled);

		/// <summary>
		/// Group 1 is the keyword plus its trailing whitespace and group 2 is the rest of the line.
		/// ColorizeScriptLine relies on this grouping.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex ExecutingScriptPattern = new(
			@"(Executing Script:\s*)(.+)$",
			RegexOptions.Compiled);

		private static readonly System.Text.RegularExpressions.Regex CompletedScriptPattern = new(
			@"(Completed Script:\s*)(.+)$",
			RegexOptions.Compiled);

		protected override void ColorizeLine(DocumentLine documentLine)
		{
			if (documentLine == null)
				return;

			// Regex indexes are relative to this text, so every span later adds
			// documentLine.Offset to turn them into document offsets.
			string lineText = CurrentContext.Document.GetText(documentLine);
			// Empty or whitespace-only lines receive no styling.
			if (string.IsNullOrWhiteSpace(lineText))
				return;

			int lineStartOffset = documentLine.Offset;

			// Highlight separator lines (5 or more = characters) in yellow
			if (SeparatorPattern.IsMatch(lineText))
			{
				ChangeLinePart(lineStartOffset, documentLine.EndOffset, element =>
				{
					element.TextRunProperties.SetForegroundBrush(SeparatorBrush);
				});
				return;
			}

			// Check for WRN (Warning)
			if (WarningPattern.IsMatch(lineText))
			{
				ChangeLinePart(lineStartOffset, documentLine.EndOffset, element =>
				{
					element.TextRunProperties.SetForegroundBrush(WarningBrush);
					// Bold is applied by building a new Typeface that keeps the run's existing
					// font family.
					element.TextRunProperties.SetTypeface(new Typeface(
						element.TextRunProperties.Typeface.FontFamily,
						FontStyle.Normal,
						FontWeight.Bold));
				});
				return;
			}

			// Check for ERR (Error)
			if (ErrorPattern.IsMatch(lineText))
			{
				// Error lines get both a foreground and a background brush, so the whole line
				// appears as a red band.
				ChangeLinePart(lineStartOffset, documentLine.EndOffset, element =>
				{
					element.TextRunProperties.SetForegroundBrush(ErrorBrush);
					element.TextRunProperties.SetBackgroundBrush(ErrorBackgroundBrush);
					element.TextRunProperties.SetTypeface(new Typeface(
						element.TextRunProperties.Typeface.FontFamily,
						FontStyle.Normal,
						FontWeight.Bold));
				});
				return;
			}

			// Check for script status messages
			var executingScriptMatch = ExecutingScriptPattern.Match(lineText);
			// Executing is tested before Completed; a line that contains both is styled only as
			// Executing.
			if (executingScriptMatch.Success)
			{
				ColorizeScriptLine(lineStartOffset, executingScriptMatch, ExecutingScriptBrush);
				return;
			}

			var completedScriptMatch = CompletedScriptPattern.Match(lineText);
			if (completedScriptMatch.Success)
			{
				ColorizeScriptLine(lineStartOffset, completedScriptMatch, CompletedScriptBrush);
				return;
			}

			// Check for INF or DAT level messages containing Inserted/Updated/Deleted keywords
			if (InfoPattern.IsMatch(lineText) || DataPattern.IsMatch(lineText))
			{
				// The three passes run independently, so a line such as "Inserted 3 Updated 0"
				// gets a span for every occurrence of every keyword.
				ColorizeKeywordWithNumber(lineText, lineStartOffset, InsertedPattern, InsertedBrush);
				ColorizeKeywordWithNumber(lineText, lineStartOffset, UpdatedPattern, UpdatedBrush);
				ColorizeKeywordWithNumber(lineText, lineStartOffset, DeletedPattern, DeletedBrush);
			}
		}

		/// <summary>
		/// Worked example: a line at document offset 100 with "Executing Script: a.sql" starting at
		/// index 10 has group 1 at 110–128 and group 2 at 128–133. The patterns above define two
		/// groups plus the whole match, which satisfies the count check.
		/// </summary>
		private void ColorizeScriptLine(int lineStartOffset, System.Text.RegularExpressions.Match match, IBrush keywordBrush)
		{
			if (match.Groups.Count >= 3)
			{
				// Colorize the "Executing Script:" or "Completed Script:" keyword
				var keywordGroup = match.Groups[1];
				int keywordStart = lineStartOffset + keywordGroup.Index;
				int keywordEnd = keywordStart + keywordGroup.Length;

				ChangeLinePart(keywordStart, keywordEnd, element =>
				{
					element.TextRunProperties.SetForegroundBrush(keywordBrush);
					element.TextRunProperties.SetTypeface(new Typeface(
						element.TextRunProperties.Typeface.FontFamily,
						FontStyle.Normal,
						FontWeight.Bold));
				});

				// Make the script name white and bold
				var scriptNameGroup = match.Groups[2];
				int scriptNameStart = lineStartOffset + scriptNameGroup.Index;
				int scriptNameEnd = scriptNameStart + scriptNameGroup.Length;

				ChangeLinePart(scriptNameStart, scriptNameEnd, element =>
				{
					element.TextRunProperties.SetForegroundBrush(ScriptNameBrush);
					element.TextRunProperties.SetTypeface(new Typeface(
						element.TextRunProperties.Typeface.FontFamily,
						FontStyle.Normal,
						FontWeight.Bold));
				});
			}
		}

		/// <summary>
		/// For each match, the keyword span runs from the match start up to the number, so it
		/// includes any colon and spaces. The number is then styled according to its value.
		/// </summary>
		private void ColorizeKeywordWithNumber(string lineText, int lineStartOffset, Regex pattern, IBrush keywordBrush)
		{
			var matches = pattern.Matches(lineText);
			foreach (Match match in matches)
			{
				if (match.Success)
				{
					int matchStartOffset = lineStartOffset + match.Index;

					// Highlight the keyword in bold
					if (match.Groups.Count > 1)
					{
						var numberGroup = match.Groups[1];
						// Number offsets come from group 1, not from the match, because optional
						// separators sit between the keyword and the digits.
						int numberStart = lineStartOffset + numberGroup.Index;
						int numberEnd = numberStart + numberGroup.Length;

						// First colorize the keyword (Inserted/Updated/Deleted)
						ChangeLinePart(matchStartOffset, numberStart, element =>
						{
							element.TextRunProperties.SetForegroundBrush(keywordBrush);
							element.TextRunProperties.SetTypeface(new Typeface(
								element.TextRunProperties.Typeface.FontFamily,
								FontStyle.Normal,
								FontWeight.Bold));
						});

						// Then colorize the number: color based on value
						if (int.TryParse(numberGroup.Value, out int numValue))
						{
							// The pattern captures only digits, so numValue is never negative:
							// "Deleted: 0" gets the zero brush, and "Deleted: 4" gets the non-zero
							// brush in bold.
							var numberBrush = numValue > 0 ? NonZeroNumberBrush : ZeroNumberBrush;

							ChangeLinePart(numberStart, numberEnd, element =>
							{
								element.TextRunProperties.SetForegroundBrush(numberBrush);
								// Make non-zero numbers bold
								if (numValue > 0)
								{
									element.TextRunProperties.SetTypeface(new Typeface(
										element.TextRunProperties.Typeface.FontFamily,
										FontStyle.Normal,
										FontWeight.Bold));
								}
							});
						}
					}
				}
			}
		}
	}
}
