using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace EldeTia.Client.Views;

/// <summary>
/// Modal dialog that lists files with uncommitted changes and asks the user
/// how to proceed before switching branches.
/// </summary>
public partial class UncommittedChangesDialog : Window
{
    /// <summary>
    /// Stays "Cancel" unless a button is clicked, so closing the window by any other means reads as
    /// Cancel.
    /// </summary>
    public string Result { get; private set; } = "Cancel";

    public UncommittedChangesDialog()
    {
        InitializeComponent();

        CancelButton.Click += (_, _) => { Result = "Cancel"; Close(); };
        StashButton.Click  += (_, _) => { Result = "Stash";  Close(); };
        ForceButton.Click  += (_, _) => { Result = "Force";  Close(); };
    }

    /// <summary>
    /// Populates the dialog with conflicting file names extracted from a
    /// git checkout error message, and the target branch name.
    /// </summary>
    public UncommittedChangesDialog(string branchName, string? gitErrorMessage) : this()
    {
        DescriptionText.Text = $"Switching to '{branchName}' would overwrite local changes in the files below. Any other uncommitted changes that don't conflict will be preserved.";
        // Git lists each conflicting path on its own line, indented with a tab; only those lines
        // are taken, and leading tabs and spaces are stripped. A null message gives an empty list.
        var conflictFiles = (gitErrorMessage ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Where(l => l.StartsWith('\t'))
            .Select(l => l.TrimStart('\t', ' '))
            .ToList();

        if (conflictFiles.Count > 0)
        {
            // One file gives the singular wording; larger counts use group separators, e.g. 1234
            // shows as "1,234 conflicting files".
            FileCountText.Text = conflictFiles.Count == 1
                ? "1 conflicting file"
                : $"{conflictFiles.Count:N0} conflicting files";
            FileListItems.ItemsSource = conflictFiles;
            return;
        }

        // Fall back to showing the full raw git output, cleaned of blank lines and CR
        var rawLines = gitErrorMessage?
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrEmpty(l))
            .ToList() ?? new List<string>();

        // With no tab-indented lines, every non-blank trimmed line of the raw output is listed
        // instead.
        FileCountText.Text = "Details";
        FileListItems.ItemsSource = rawLines;
    }
}
