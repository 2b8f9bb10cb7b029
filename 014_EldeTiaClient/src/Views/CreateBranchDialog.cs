using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Avalonia.Controls;
using ReactiveUI;
using Avalonia.ReactiveUI;
using EldeTia.Client.ViewModels;
using EldeTia.VersionControl.VersionControl.Interfaces;

namespace EldeTia.Client.Views;

/// <summary>
/// Code-behind for the Create branch dialog (branch name entry).
/// </summary>
public partial class CreateBranchDialog : ReactiveWindow<CreateBranchDialogViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CreateBranchDialog"/> class.
    /// </summary>
    public CreateBranchDialog()
    {
        InitializeComponent();

        // Subscriptions live only while the window is active and are disposed on deactivation, so
        // a reopened or closed dialog does not keep firing Close.
        this.WhenActivated(disposables =>
        {
            // The parameterless constructor leaves ViewModel unset, so activation wires nothing
            // and the buttons cannot close the window.
            if (this.ViewModel is null)
                return;

            // Create closes with the command's result and Cancel closes with null, so callers
            // treat a null dialog result as a cancellation.
            this.ViewModel.CreateCommand
                .Subscribe(result => this.Close(result))
                .DisposeWith(disposables);

            this.ViewModel.CancelCommand
                .Subscribe(_ => this.Close(null))
                .DisposeWith(disposables);
        });
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CreateBranchDialog"/> class.
    /// </summary>
    /// <param name="branches">The list of existing branches.</param>
    /// <param name="currentBranch">The name of the current branch.</param>
    /// <param name="branchPrefix">The optional prefix applied to new branch names.</param>
    /// <param name="defaultTaskId">Optional default Task ID to display.</param>
    public CreateBranchDialog(IEnumerable<IVersionControlBranch> branches, string? currentBranch = null, string? branchPrefix = null, string? defaultTaskId = null)
        : this()
    {
        // Assigned after the base constructor has registered WhenActivated; activation happens
        // later, so the handlers still see this view model.
        this.ViewModel = new CreateBranchDialogViewModel(branches, currentBranch, branchPrefix, defaultTaskId);
    }

    /// <summary>
    /// Gets the selected base branch name (or <see langword="null"/> if cancelled).
    /// </summary>
    public string? SelectedBaseBranch => this.ViewModel?.SelectedBaseBranch;

    /// <summary>
    /// Gets a value indicating whether the repository should be switched to the new branch.
    /// </summary>
    public bool CheckoutAfterCreate => this.ViewModel?.CheckoutAfterCreate ?? true;

    /// <summary>
    /// Gets the entered Task ID, or <see langword="null"/> if not provided.
    /// </summary>
    public string? TaskId
    {
        get
        {
            var value = this.ViewModel?.WorkItemId;
            // Blank or whitespace-only input is reported as null, and other input is trimmed, so "
            // PROJ-1 " yields "PROJ-1".
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }
    }
}
