using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.Linq;

namespace EldeTia.Client.Views
{
    /// <summary>
    /// Dialog that displays version control error output in a clean, readable format.
    /// </summary>
    public partial class VersionControlErrorDialog : Window
    {
        /// <summary>
        /// Parameterless constructor required by Avalonia's XAML loader.
        /// Uses default text; prefer the full constructor for actual error display.
        /// </summary>
        public VersionControlErrorDialog()
        {
            InitializeComponent();
            // The handler is wired here so the full constructor gets it through this().
            OkButton.Click += OnOkClick;
        }

        /// <summary>
        /// Constructs a dialog populated with a title, summary, and detail rows.
        /// </summary>
        /// <param name="title">Dialog window title (e.g. provider name)</param>
        /// <param name="summary">Primary error message shown at the top</param>
        /// <param name="details">Additional detail lines shown in the list</param>
        public VersionControlErrorDialog(string title, string summary, IEnumerable<string> details)
            : this()
        {
            TitleText.Text = title;
            SummaryText.Text = summary;

            // Null details become an empty list. The count label is then left blank rather than
            // reading "0 item(s)".
            var detailList = details?.ToList() ?? new List<string>();
            DetailListItems.ItemsSource = detailList;
            DetailCountText.Text = detailList.Count > 0
                ? $"{detailList.Count} item(s)"
                : string.Empty;
        }

        /// <summary>
        /// Factory that converts a raw error string (e.g. multi-line git output)
        /// into a readable dialog by splitting on newlines and filtering out
        /// progress noise.
        /// </summary>
        /// <param name="title">Window title</param>
        /// <param name="errorMessage">Raw error text to parse</param>
        /// <returns>A populated <see cref="VersionControlErrorDialog"/></returns>
        public static VersionControlErrorDialog FromErrorMessage(string title, string errorMessage)
        {
            // Splitting on '\r' and '\n' separately, with empty entries removed, keeps "\r\n" from
            // producing blank lines and drops empty lines.
            var lines = (errorMessage ?? string.Empty)
                .Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

            var detailList = new List<string>();
            var trimmedLines = new List<string>();

            foreach (var line in lines)
            {
                // Tab-indented lines count as details unless they begin with "fatal:" or "error:"
                // after leading whitespace. Those go to the summary path.
                if (line.StartsWith('\t') && !line.TrimStart().StartsWith("fatal:", System.StringComparison.OrdinalIgnoreCase)
                    && !line.TrimStart().StartsWith("error:", System.StringComparison.OrdinalIgnoreCase))
                {
                    detailList.Add(line.TrimStart('\t', ' '));
                }
                else
                {
                    var trimmed = line.Trim();
                    // Whitespace-only lines are skipped, so they never reach the summary.
                    if (!string.IsNullOrEmpty(trimmed))
                    {
                        trimmedLines.Add(trimmed);
                    }
                }
            }

            // Avalonia's MessageBoxStandardView prepends "** Title **\r\n" to body text.
            // Strip it before extraction so the summary doesn't show the decoration.
            var filteredLines = trimmedLines
                .Where(l => !IsAvaloniaMessageBoxDecoration(l)).ToList();

            // With no tab-indented lines, every trimmed line becomes a detail, decoration
            // included. The summary is the first non-decoration line, or the first line if all are
            // decoration.
            if (detailList.Count == 0 && trimmedLines.Count > 0)
            {
                detailList.AddRange(trimmedLines);
                var summaryLine = filteredLines.FirstOrDefault() ?? trimmedLines[0];
                return new VersionControlErrorDialog(title, summaryLine, detailList);
            }

            // The generic message is used only when there are no trimmed lines at all, such as for
            // null or blank input.
            var summary = filteredLines.Count > 0
                ? string.Join(System.Environment.NewLine, filteredLines)
                : (trimmedLines.Count > 0
                    ? string.Join(System.Environment.NewLine, trimmedLines)
                    : "An error occurred during the version control operation.");

            // Each decoration line is inserted at index 0, so they end up in reverse order ahead
            // of the tab-indented details. For example, decoration lines A then B become B, A,
            // details.
            foreach (var line in trimmedLines.Where(IsAvaloniaMessageBoxDecoration))
            {
                detailList.Insert(0, line);
            }

            return new VersionControlErrorDialog(title, summary, detailList);
        }

        /// <summary>
        /// Checks whether a line is Avalonia's MessageBoxStandardView Markdown title
        /// prefix, which it prepends to the body text.
        /// Format: <c>** Title **\r\n</c>
        /// </summary>
        internal static bool IsAvaloniaMessageBoxDecoration(string line)
        {
            // Any line starting with "** " matches, compared ordinally, even when it is not a
            // title.
            return line.StartsWith("** ", System.StringComparison.Ordinal);
        }

        private void OnOkClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
