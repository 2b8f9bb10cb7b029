/*
 * Shows a window that asks what to do about uncommitted staged and unstaged changes, records the
 * choice in Result, and closes when any of its three buttons is clicked. The constructor that
 * takes counts chains to the parameterless one, so the buttons are wired before it fills in the
 * description, the file-count summary and the file list. If the window closes without a button
 * click, Result keeps its default enum value.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace EldeTia.Client.Views;

public partial class ReleaseUncommittedPromptDialog : Window
{
    public ReleaseUncommittedPromptResult Result { get; private set; }

    public ReleaseUncommittedPromptDialog()
    {
        InitializeComponent();

        AutoCommitButton.Click += (_, _) =>
        {
            Result = ReleaseUncommittedPromptResult.AutoCommit;
            Close();
        };

        ContinueButton.Click += (_, _) =>
        {
            Result = ReleaseUncommittedPromptResult.Continue;
            Close();
        };

        CancelButton.Click += (_, _) =>
        {
            Result = ReleaseUncommittedPromptResult.Cancel;
            Close();
        };
    }

    /// <summary>
    /// The summary comes from the two counts, not from the length of filePaths.
    /// </summary>
    public ReleaseUncommittedPromptDialog(int stagedCount, int unstagedCount, IReadOnlyList<string> filePaths) : this()
    {
        DescriptionText.Text = BuildDescription(stagedCount, unstagedCount);
        FileCountText.Text = BuildFileCountSummary(stagedCount, unstagedCount);
        FileListItems.ItemsSource = filePaths;
    }

    private static string BuildDescription(int stagedCount, int unstagedCount)
    {
        if (stagedCount > 0 && unstagedCount > 0)
        {
            return $"You have {stagedCount} staged and {unstagedCount} unstaged change(s) that haven't been committed. " +
                   "How would you like to proceed?";
        }

        if (stagedCount > 0)
        {
            return $"You have {stagedCount} staged change(s) that haven't been committed. " +
                   "How would you like to proceed?";
        }

        // Reached when stagedCount is zero or less, so 0 staged and 3 unstaged gives "You have 3
        // unstaged change(s)."
        return $"You have {unstagedCount} unstaged change(s). " +
               "How would you like to proceed?";
    }

    private static string BuildFileCountSummary(int stagedCount, int unstagedCount)
    {
        var total = stagedCount + unstagedCount;
        // N0 groups digits by the current culture, so 2 staged plus 1000 unstaged gives "1,002
        // files" under en-US.
        return total == 1 ? "1 file" : $"{total:N0} files";
    }
}
