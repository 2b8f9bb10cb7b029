/*
 * Asks the user to confirm disconnecting a database connection, showing its name and summary, and
 * reports the choice both through ShouldDisconnect and as the window's close result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace EldeTia.Client.Views
{
    public partial class DatabaseDisconnectDialog : Window
    {
        public bool ShouldDisconnect { get; private set; }

        public DatabaseDisconnectDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Button handlers are attached only here, so a dialog built with the parameterless
        /// constructor closes from neither button; null texts show as Unknown.
        /// </summary>
        public DatabaseDisconnectDialog(string connectionName, string connectionSummary) : this()
        {
            ConnectionNameText.Text = connectionName ?? "Unknown";
            ConnectionSummaryText.Text = connectionSummary ?? "Unknown";

            DisconnectButton.Click += OnDisconnectClick;
            CancelButton.Click += OnCancelClick;
        }

        private void OnDisconnectClick(object? sender, RoutedEventArgs e)
        {
            ShouldDisconnect = true;
            Close(true);
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            ShouldDisconnect = false;
            Close(false);
        }
    }
}
