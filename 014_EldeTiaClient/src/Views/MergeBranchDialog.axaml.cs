/*
 * Confirmation window for merging one branch into the current one: Create fills in the title and
 * message, each button closes the window with true or false, and callers then read Confirmed and
 * NoFastForward.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace EldeTia.Client.Views;

public partial class MergeBranchDialog : Window
{
    private readonly TextBlock _titleText;
    private readonly TextBlock _messageText;
    private readonly CheckBox _noFastForwardCheckBox;
    private readonly Button _mergeButton;
    private readonly Button _cancelButton;

    public bool Confirmed { get; private set; }

    /// <summary>
    /// Reads false both when the box is unchecked and when its state is null.
    /// </summary>
    public bool NoFastForward => _noFastForwardCheckBox.IsChecked == true;

    public MergeBranchDialog()
    {
        InitializeComponent();

        // These lookups need the XAML loaded by InitializeComponent first, so that call must stay
        // above them.
        _titleText = this.FindControl<TextBlock>("TitleText")!;
        _messageText = this.FindControl<TextBlock>("MessageText")!;
        _noFastForwardCheckBox = this.FindControl<CheckBox>("NoFastForwardCheckBox")!;
        _mergeButton = this.FindControl<Button>("MergeButton")!;
        _cancelButton = this.FindControl<Button>("CancelButton")!;

        _mergeButton.Click += OnMergeClick;
        _cancelButton.Click += OnCancelClick;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public static MergeBranchDialog Create(string sourceBranch, string currentBranch)
    {
        // Nested initializers set Text on the TextBlocks the constructor already found, without
        // replacing the fields.
        return new MergeBranchDialog
        {
            _titleText = { Text = $"Merge into {currentBranch}" },
            _messageText = { Text = $"Merge '{sourceBranch}' into '{currentBranch}'?" }
        };
    }

    private void OnMergeClick(object? sender, RoutedEventArgs e)
    {
        // The choice is kept in Confirmed as well as passed to Close, so it can be read after the
        // window closes.
        Confirmed = true;
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close(false);
    }
}
