using System.Collections.Generic;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace EldeTia.Client.Views;

/// <summary>
/// Modal dialog that displays a list of per-item deployment validation errors.
/// </summary>
public partial class DeploymentValidationWindow : Window
{
#pragma warning disable CA1822
    /// <summary>
    /// Builds the window empty; SetErrors fills the header and list.
    /// </summary>
    public DeploymentValidationWindow()
    {
        InitializeComponent();
    }
#pragma warning restore CA1822

    /// <summary>
    /// Populates the window with the list of errors from a failed validation.
    /// </summary>
    public void SetErrors(string actionName, List<ValidationErrorItem> errors)
    {
        // Singular wording for exactly one item: 1 gives "1 item has errors", 0 or 3 give "0 items
        // have errors" / "3 items have errors". A null errors list throws here.
        HeaderText.Text = $"Cannot proceed with {actionName}. {errors.Count} item{(errors.Count == 1 ? " has" : "s have")} errors.";
        SubHeaderText.Text = "Resolve these issues before proceeding. Use Verify to re-check, or Update to Latest to fetch current versions.";
        // The list is shown as given, with no copy, so items added to it afterwards are not picked
        // up.
        ErrorList.ItemsSource = errors;
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}

/// <summary>
/// Maps to a display-friendly row for the error list.
/// </summary>
public class ValidationErrorItem
{
    public string Path { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}
