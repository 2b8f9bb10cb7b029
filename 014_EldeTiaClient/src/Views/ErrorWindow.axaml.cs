/*
 * Shows an error in its own window: ShowError fills in the title and message, then opens it
 * modally over the given or main window, or modeless without an owner, and OK closes it.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using EldeTia.Client.Utils;

namespace EldeTia.Client.Views;

public partial class ErrorWindow : Window
{
	public ErrorWindow()
	{
		InitializeComponent();
	}

	public ErrorWindow(string title, string message) : this()
	{
		TitleText.Text = title;
		MessageText.Text = message;
		Title = title;
	}

	public static async Task ShowError(string title, string message, Window? owner = null)
	{
		var window = new ErrorWindow(title, message);
		
		owner ??= WindowHelper.Instance.MainWindow;
		if (owner != null)
		{
			await window.ShowDialog(owner);
		}
		else
		{
			// Show returns at once, so without an owner the returned task completes before the
			// user dismisses the window.
			window.Show();
		}
	}

	private void OnOkClicked(object? sender, RoutedEventArgs e)
	{
		Close();
	}
}
