using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace EldeTia.Client.Views;

public partial class ConfirmationDialog : Window
{
    /// <summary>
    /// This matches the XAML's default HeaderIcon data, so SetDeleteStyle redraws the same icon.
    /// </summary>
    private const string DeleteIcon = "M12,2C17.53,2 22,6.47 22,12C22,17.53 17.53,22 12,22C6.47,22 2,17.53 2,12C2,6.47 6.47,2 12,2M15.59,7L12,10.59L8.41,7L7,8.41L10.59,12L7,15.59L8.41,17L12,13.41L15.59,17L17,15.59L13.41,12L17,8.41L15.59,7Z";
    private const string WarningIcon = "M13,14H11V10H13M13,18H11V16H13M1,21H23L12,2L1,21Z";
    private const string QuestionIcon = "M15.07,11.25L14.17,12.17C13.45,12.89 13,13.5 13,15H11V14.5C11,13.39 11.45,12.39 12.17,11.67L13.41,10.41C13.78,10.05 14,9.55 14,9C14,7.89 13.1,7 12,7A2,2 0 0,0 10,9H8A4,4 0 0,1 12,5A4,4 0 0,1 16,9C16,9.88 15.64,10.67 15.07,11.25M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12C22,6.47 17.5,2 12,2Z";
    
    private readonly TextBlock _titleText;
    private readonly TextBlock _messageText;
    private readonly TextBlock _warningText;
    private readonly PathIcon _headerIcon;
    private readonly Border _fileListBorder;
    private readonly ItemsControl _fileListItems;
    private readonly Button _confirmButton;
    private readonly Button _cancelButton;
    
    /// <summary>
    /// This mirrors the Close argument. If the window is closed any other way than the two buttons,
    /// it stays false.
    /// </summary>
    public bool Result { get; private set; }

    public ConfirmationDialog()
    {
        InitializeComponent();
        
        // The null-forgiving operators assume every named control exists in the XAML. A renamed
        // control shows up as a NullReferenceException on first use.
        _titleText = this.FindControl<TextBlock>("TitleText")!;
        _messageText = this.FindControl<TextBlock>("MessageText")!;
        _warningText = this.FindControl<TextBlock>("WarningText")!;
        _headerIcon = this.FindControl<PathIcon>("HeaderIcon")!;
        _fileListBorder = this.FindControl<Border>("FileListBorder")!;
        _fileListItems = this.FindControl<ItemsControl>("FileListItems")!;
        _confirmButton = this.FindControl<Button>("ConfirmButton")!;
        _cancelButton = this.FindControl<Button>("CancelButton")!;
        
        _confirmButton.Click += OnConfirmClick;
        _cancelButton.Click += OnCancelClick;
    }

    public static ConfirmationDialog CreateDeleteConfirmation(string fileName, bool isUnderVersionControl = false)
    {
        // The nested initializers only set Text on controls the constructor already looked up, so
        // the readonly fields are never reassigned.
        var dialog = new ConfirmationDialog
        {
            Title = "Confirm Delete",
            _titleText = { Text = "Confirm Delete" },
            _messageText = { Text = $"Are you sure you want to delete:\n\n{fileName}" }
        };

        dialog.SetWarningText(isUnderVersionControl);
        dialog._confirmButton.Content = "Delete";
        dialog.SetDeleteStyle();

        return dialog;
    }
    
    /// <summary>
    /// The message shows totalCount, not the number of names, so the list can be shorter than the
    /// count, for example 3 names shown for 40 files.
    /// </summary>
    public static ConfirmationDialog CreateDeleteConfirmation(IEnumerable<string> fileNames, int totalCount, bool allUnderVersionControl = false, bool someUnderVersionControl = false)
    {
        var dialog = new ConfirmationDialog();
        dialog.Title = "Confirm Delete";
        dialog._titleText.Text = "Confirm Delete";
        dialog._messageText.Text = $"Are you sure you want to delete {totalCount} file(s)?";
        dialog._confirmButton.Content = "Delete";
        dialog._fileListBorder.IsVisible = true;
        // The sequence is kept by reference and enumerated by the ItemsControl later, not here.
        dialog._fileListItems.ItemsSource = fileNames;

        // allUnderVersionControl takes precedence, so someUnderVersionControl is ignored when both
        // are true.
        if (allUnderVersionControl)
        {
            dialog.SetWarningText(isUnderVersionControl: true);
        }
        else if (someUnderVersionControl)
        {
            dialog._warningText.Text = "Some files are under version control and can be recovered. Untracked files cannot be recovered.";
            dialog._warningText.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)); // amber/warning
        }
        else
        {
            dialog.SetWarningText(isUnderVersionControl: false);
        }

        dialog.SetDeleteStyle();
        return dialog;
    }

    /// <summary>
    /// This shows the list box, which starts hidden in the XAML, for dialogs built with Create.
    /// </summary>
    public void SetFileList(IEnumerable<string> items)
    {
        _fileListBorder.IsVisible = true;
        _fileListItems.ItemsSource = items;
    }

    private void SetWarningText(bool isUnderVersionControl)
    {
        if (isUnderVersionControl)
        {
            _warningText.Text = "Files can be recovered from version control if needed.";
            _warningText.Foreground = new SolidColorBrush(Color.FromRgb(108, 117, 125)); // muted gray
        }
        else
        {
            _warningText.Text = "This action cannot be undone.";
            _warningText.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69)); // red
        }
    }
    public static ConfirmationDialog Create(
        string title,
        string message,
        string confirmButtonText = "Confirm",
        string? warningText = null,
        ConfirmationType type = ConfirmationType.Question)
    {
        var dialog = new ConfirmationDialog();
        
        dialog.Title = title;
        dialog._titleText.Text = title;
        dialog._messageText.Text = message;
        dialog._confirmButton.Content = confirmButtonText;

        // A null or empty warning hides the line entirely rather than showing a blank line.
        if (string.IsNullOrEmpty(warningText))
        {
            dialog._warningText.IsVisible = false;
        }
        else
        {
            dialog._warningText.Text = warningText;
        }

        // This runs after the warning text is set, because SetQuestionStyle depends on the
        // warning's visibility.
        switch (type)
        {
            // The warning text keeps the red foreground it has in the XAML, because only the
            // header icon is restyled here.
            case ConfirmationType.Delete:
                dialog.SetDeleteStyle();
                break;
            case ConfirmationType.Warning:
                dialog.SetWarningStyle();
                break;
            case ConfirmationType.Question:
            default:
                dialog.SetQuestionStyle();
                break;
        }

        return dialog;
    }

    /// <summary>
    /// This leaves the button classes alone, so the destructive look comes from the class the XAML
    /// gives ConfirmButton by default.
    /// </summary>
    private void SetDeleteStyle()
    {
        _headerIcon.Data = StreamGeometry.Parse(DeleteIcon);
        _headerIcon.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69)); // red
    }

    private void SetWarningStyle()
    {
        _headerIcon.Data = StreamGeometry.Parse(WarningIcon);
        _headerIcon.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)); // amber
        _warningText.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7));
        
        // Dropping the class matters because its pointerover and pressed styles set the
        // ContentPresenter background. They would still flash red over the local amber Background.
        // It also drops the class's padding, MinWidth and SemiBold.
        _confirmButton.Classes.Remove("primary-destructive");
        _confirmButton.Background = new SolidColorBrush(Color.FromRgb(255, 193, 7));
        _confirmButton.Foreground = new SolidColorBrush(Colors.Black);
    }

    private void SetQuestionStyle()
    {
        _headerIcon.Data = StreamGeometry.Parse(QuestionIcon);
        _headerIcon.Foreground = new SolidColorBrush(Color.FromRgb(0, 123, 255)); // blue
        
        // Same reason as in SetWarningStyle: without this, hover and press would still turn the
        // button red.
        _confirmButton.Classes.Remove("primary-destructive");
        _confirmButton.Background = new SolidColorBrush(Color.FromRgb(0, 123, 255));
        _confirmButton.Foreground = new SolidColorBrush(Colors.White);
        
        // This reads IsVisible, so Create must hide an empty warning before it applies the style.
        if (_warningText.IsVisible)
        {
            _warningText.Foreground = new SolidColorBrush(Color.FromRgb(108, 117, 125));
        }
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        Result = true;
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Result = false;
        Close(false);
    }
    
#if LEFT_OUT_REPEATED_MEMBER // repeats the enum of ConfirmationType.cs, the one callers name (Views.ConfirmationType)
    public enum ConfirmationType
    {
        Question,
        Delete,
        Warning
    }
#endif
}
