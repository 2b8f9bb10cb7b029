/*
 * Shows deployment log output in an AvalonEdit editor that a Serilog sink writes to, and lets the
 * user copy it or open it in an editor. The constructor attaches the view model's logger
 * configuration to the editor at Verbose level, with a time-and-level prefix on each line. It also
 * installs a search panel and keeps no undo history. Copy and open both pass through
 * ConvertRichTextBoxContentsToString, which strips the prefix from each line unless PrefixCheckBox
 * is checked. Unloading closes the search panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EldeTia.UI.Controls;
using EldeTia.UI.Controls.Search;
using ICSharpCode.AvalonEdit;
using Serilog.Events;
using Telerik.Windows.Controls;
using Telerik.Windows.Documents.Flow.Model.Editing;
using Paragraph = Telerik.Windows.Documents.Flow.Model.Paragraph;
using Section = Telerik.Windows.Documents.Flow.Model.Section;

namespace EldeTia.UI.Views
{
    using EldeTia.UI.Sinks.TextDocument;
    using Catel.Windows.Controls;
    using EldeTia.UI.ViewModels;
    using Telerik.Windows.Controls.GridView;

    /// <summary>
    /// Interaction logic for DeploymentLogView
    /// </summary>
    public partial class DeploymentLogView : UserControl
    {
        private readonly SearchReplacePanel _searchReplacePanel;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentLogView" /> class.
        /// </summary>
        public DeploymentLogView(DeploymentLogViewModel viewModel)
        {
            // Gives keyboard focus to the editor each time the view loads, so typing and search
            // shortcuts go to the log.
            this.Loaded += (s, e) =>
            {
                if (textEditor != null)
                {
                    textEditor.Focus();
                }
            };
            this.InitializeComponent();

            // With SizeLimit 0 the undo stack keeps no steps for the appended log text.
            textEditor.Document.UndoStack.SizeLimit = 0; // Disable undo functionality for performance.

            // The template renders lines such as "[14:03:07 INF] Deploying", using a 24-hour time
            // and a three-letter uppercase level, followed by a newline and any exception text.
            viewModel.LoggerConfiguration.WriteTo.TextEditor(textEditor, LogEventLevel.Verbose,
                "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", null, null,
                DispatcherPriority.Background, null);

            _searchReplacePanel = SearchReplacePanel.Install(this.textEditor, false);
            _searchReplacePanel.MarkerBrush =
                new SolidColorBrush(Color.FromRgb(8, 39, 245));
        }

        private void CopyToClipboard(object sender, RoutedEventArgs e)
        {
            (ViewModel as DeploymentLogViewModel)?.CopyToClipboard(ConvertRichTextBoxContentsToString(textEditor));
        }
        
        private void OpenToEditor(object sender, RoutedEventArgs e)
        {
            (ViewModel as DeploymentLogViewModel)?.OpenInEditor(ConvertRichTextBoxContentsToString(textEditor));
        }
        
        private string ConvertRichTextBoxContentsToString(TextEditor textEditor)
        {
            // An unchecked or indeterminate (null) box strips the prefixes; only a checked box
            // returns the editor text unchanged.
            if (PrefixCheckBox.IsChecked is false or null)
            {
                var sb = new System.Text.StringBuilder();
                // Splitting on '\n' keeps any '\r', so CRLF endings survive. A '\n' is appended
                // after every piece, which adds a trailing newline when the text did not end with
                // one.
                var lines = textEditor.Text.Split('\n');
                foreach (var line in lines)
                {
                    // For "[14:03:07 INF] Step done" the index is 13, so the result is "Step
                    // done". A line with no "] ", or with it at index 0, is kept whole, while a
                    // message line containing "] " loses the text before it.
                    var firstBracketIdx = line.IndexOf("] ", StringComparison.OrdinalIgnoreCase);
                    sb.Append(firstBracketIdx > 0 ? line.Substring(firstBracketIdx + 2) : line);
                    sb.Append('\n');
                }
                
                return sb.ToString();
            }
            
            return textEditor.Text;
        }
        
        protected override void OnUnloaded(EventArgs e)
        {
            _searchReplacePanel?.Close();
            base.OnUnloaded(e);
        }
    }
}
