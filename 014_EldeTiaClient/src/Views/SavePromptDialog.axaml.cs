/*
 * Asks whether unsaved tab changes should be saved before closing. The two factory methods fill in
 * the message text for one tab or for several. Each button records the user's choice in
 * PromptResult and closes the window. Callers read PromptResult after the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace EldeTia.Client.Views;

public partial class SavePromptDialog : Window
{
    private readonly TextBlock _messageText;

    public SavePromptDialog()
    {
        InitializeComponent();

        // Controls can only be found after InitializeComponent has loaded the markup; the
        // null-forgiving operators assume these names exist there.
        _messageText = this.FindControl<TextBlock>("MessageText")!;
        var saveButton = this.FindControl<Button>("SaveButton")!;
        var dontSaveButton = this.FindControl<Button>("DontSaveButton")!;
        var cancelButton = this.FindControl<Button>("CancelButton")!;

        saveButton.Click += OnSaveClick;
        dontSaveButton.Click += OnDontSaveClick;
        cancelButton.Click += OnCancelClick;
    }

    /// <summary>
    /// Starts as Cancel, so a window closed without any button press reads as cancelled.
    /// </summary>
    public SavePromptResult PromptResult { get; private set; } = SavePromptResult.Cancel;

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public static SavePromptDialog Create(string tabTitle)
    {
        // The nested initializer sets Text on the existing field after the constructor has
        // assigned it.
        var dialog = new SavePromptDialog
        {
            _messageText = { Text = $"Do you want to save changes to \"{tabTitle}\"?" }
        };
        return dialog;
    }

    public static SavePromptDialog CreateForMultiple(int dirtyCount)
    {
        var dialog = new SavePromptDialog
        {
            _messageText = { Text = $"You have {dirtyCount} tab(s) with unsaved changes.\n\nDo you want to save all changes before closing?" }
        };
        return dialog;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        PromptResult = SavePromptResult.Save;
        // The value passed to Close is the dialog result: true for Save and Don't Save, false for
        // Cancel.
        Close(true);
    }

    private void OnDontSaveClick(object? sender, RoutedEventArgs e)
    {
        PromptResult = SavePromptResult.DontSave;
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        PromptResult = SavePromptResult.Cancel;
        Close(false);
    }
}
