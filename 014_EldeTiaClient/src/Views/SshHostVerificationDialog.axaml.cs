/*
 * Window that shows a host name and closes with true from the Trust button or false from Cancel; a
 * caller awaiting it as a dialog receives that boolean.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace EldeTia.Client.Views;

public partial class SshHostVerificationDialog : Window {
    public SshHostVerificationDialog() {
        InitializeComponent();
    }

    public SshHostVerificationDialog(string hostName) : this() {
        HostNameText.Text = hostName;
        // Button handlers are attached only in this constructor, not the parameterless one.
        TrustButton.Click += OnTrustClick;
        CancelButton.Click += OnCancelClick;
    }

    private void OnTrustClick(object? sender, RoutedEventArgs e) {
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) {
        Close(false);
    }
}
