/*
 * View model for a dialog that creates a new branch. It takes a set of branches, splits them into
 * local and remote lists with main/master first, and picks a default base branch. It checks the
 * typed name against character rules and existing branch names, and can seed the name from a
 * template. The parameterless constructor wires validation and commands before the other
 * constructor fills the branch lists. CreateCommand returns the trimmed name and is enabled only
 * for a non-blank, valid name. CancelCommand returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Text.RegularExpressions;
using EldeTia.VersionControl.VersionControl.Interfaces;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class CreateBranchDialogViewModel : ReactiveObject
{
    private string _selectedBaseBranch;
    private bool _showRemoteBranches;
    /// <summary>
    /// Case-insensitive set of every local and remote branch name, used for duplicate checks;
    /// PopulateBranches replaces it with a new set using the same comparer.
    /// </summary>
    private HashSet<string> _existingBranchNames;
    private bool _hasValidationError;
    /// <summary>
    /// Sort key that takes the text after the last '/', so "origin/Main" gives "Main" and ranks 0;
    /// "master" ranks 1 and anything else 2, with ties broken alphabetically by the caller.
    /// </summary>
    private static int DefaultBranchPriority(string branchName)
    {
        var shortName = branchName.Contains('/') ? branchName[(branchName.LastIndexOf('/') + 1)..] : branchName;
        return shortName.Equals("main", StringComparison.OrdinalIgnoreCase) ? 0 : shortName.Equals("master", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
    }
    private string _branchName = string.Empty;
    private bool _checkoutAfterCreate = true;
    /// <summary>
    /// Set only in the constructor; when empty, HasTaskIdTemplate is false and no name is seeded.
    /// </summary>
    private readonly string _branchNameTemplate = string.Empty;
    private List<string> _localBranches = new List<string>();
    private List<string> _remoteBranches = new List<string>();
    private string _workItemId = string.Empty;
    private string _baseBranchFilter = string.Empty;
    private string _validationError = string.Empty;

    public CreateBranchDialogViewModel()
    {
        _existingBranchNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        SetupValidation();
        SetupCommands();
    }

    public CreateBranchDialogViewModel(
        IEnumerable<IVersionControlBranch> branches,
        string currentBranch = null,
        string branchNameTemplate = null,
        string defaultTaskId = null) : this()
    {
        // PopulateBranches may set SelectedBaseBranch and ShowRemoteBranches, so it runs after
        // validation and commands exist.
        _branchNameTemplate = branchNameTemplate ?? string.Empty;

        PopulateBranches(branches, currentBranch);

        // Only seed the branch name with the template if it has no placeholders (literal prefix like "feature/").
        if (!string.IsNullOrEmpty(_branchNameTemplate) &&
            !_branchNameTemplate.Contains("{taskid}", StringComparison.OrdinalIgnoreCase) &&
            !_branchNameTemplate.Contains("{workitem}", StringComparison.OrdinalIgnoreCase))
        {
            BranchName = _branchNameTemplate;
        }

        if (HasTaskIdTemplate)
        {
            // WhenAnyValue emits the current empty id at once, which the blank check skips. Each
            // later non-blank id rebuilds BranchName from the template and overwrites any manual
            // edits. For example, "feature/{TaskId}" with " 42 " gives "feature/42".
            this.WhenAnyValue(x => x.WorkItemId).Subscribe(id =>
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    BranchName = _branchNameTemplate
                        .Replace("{taskid}", id.Trim(), StringComparison.OrdinalIgnoreCase)
                        .Replace("{workitem}", id.Trim(), StringComparison.OrdinalIgnoreCase);
                }
            });
        }

        if (!string.IsNullOrWhiteSpace(defaultTaskId) && HasTaskIdTemplate)
        {
            // Assigned after the subscription exists, so the default id is already applied to
            // BranchName when the dialog opens.
            WorkItemId = defaultTaskId;
        }
    }

    public string BranchName
    {
        get => _branchName;
        set => this.RaiseAndSetIfChanged(ref _branchName, value);
    }

    /// <summary>The task / work item ID, used to fill the branch name template.</summary>
    public string WorkItemId
    {
        get => _workItemId;
        set => this.RaiseAndSetIfChanged(ref _workItemId, value);
    }

    /// <summary>True when the branch name template contains a task ID placeholder.</summary>
    public bool HasTaskIdTemplate =>
        _branchNameTemplate.Contains("{taskid}", StringComparison.OrdinalIgnoreCase) ||
        _branchNameTemplate.Contains("{workitem}", StringComparison.OrdinalIgnoreCase);

    public string SelectedBaseBranch
    {
        get => _selectedBaseBranch;
        set => this.RaiseAndSetIfChanged(ref _selectedBaseBranch, value);
    }

    public bool CheckoutAfterCreate
    {
        get => _checkoutAfterCreate;
        set => this.RaiseAndSetIfChanged(ref _checkoutAfterCreate, value);
    }

    /// <summary>
    /// Returns the stored list for the current mode rather than a copy.
    /// </summary>
    public List<string> BaseBranches => _showRemoteBranches ? _remoteBranches : _localBranches;

    public string BaseBranchFilter
    {
        get => _baseBranchFilter;
        set
        {
            this.RaiseAndSetIfChanged(ref _baseBranchFilter, value);
            // FilteredBaseBranches is computed, so its change must be raised by hand whenever the
            // filter changes.
            this.RaisePropertyChanged(nameof(FilteredBaseBranches));
        }
    }

    /// <summary>Base branches filtered by <see cref="BaseBranchFilter"/> (case-insensitive substring).</summary>
    public List<string> FilteredBaseBranches
    {
        get
        {
            if (string.IsNullOrEmpty(_baseBranchFilter))
                return BaseBranches;
            // A whitespace-only filter trims to nothing and shows the full list; otherwise " feat"
            // matches "Feature/x" case-insensitively.
            var needle = _baseBranchFilter.Trim();
            if (needle.Length == 0)
                return BaseBranches;
            return BaseBranches.Where(b => b.Contains(needle, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    public bool ShowLocalBranches
    {
        get => !_showRemoteBranches;
        set
        {
            // Acts only on true, as the inverse of ShowRemoteBranches; assigning false does
            // nothing.
            if (value)
                ShowRemoteBranches = false;
        }
    }

    public bool ShowRemoteBranches
    {
        get => _showRemoteBranches;
        set
        {
            // Returning early keeps the dependent notifications and reselection from running when
            // nothing changed.
            if (_showRemoteBranches == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _showRemoteBranches, value);
            this.RaisePropertyChanged(nameof(ShowLocalBranches));
            this.RaisePropertyChanged(nameof(BaseBranches));
            this.RaisePropertyChanged(nameof(FilteredBaseBranches));

            // Re-default to trunk if available
            if (!BaseBranches.Contains(SelectedBaseBranch ?? string.Empty))
            {
                SelectedBaseBranch = BaseBranches.Count > 0 ? BaseBranches[0] : string.Empty;
            }
        }
    }

    public ReactiveCommand<Unit, string> CreateCommand { get; private set; }
    public ReactiveCommand<Unit, string> CancelCommand { get; private set; }

    public string ValidationError
    {
        get => _validationError;
        private set => this.RaiseAndSetIfChanged(ref _validationError, value);
    }

    public bool HasValidationError
    {
        get => _hasValidationError;
        private set => this.RaiseAndSetIfChanged(ref _hasValidationError, value);
    }

    private void SetupValidation()
    {
        this.WhenAnyValue(x => x.BranchName)
            .Subscribe(_ => UpdateValidationState());
    }

    private void UpdateValidationState()
    {
        // Trimming matches the value CreateCommand returns, so surrounding spaces never fail a
        // check.
        var name = BranchName?.Trim() ?? "";

        // A blank name shows no error, but canCreate still keeps Create disabled.
        if (string.IsNullOrWhiteSpace(name))
        {
            HasValidationError = false;
            ValidationError = string.Empty;
            return;
        }

        if (name.StartsWith("-"))
        {
            HasValidationError = true;
            ValidationError = "Branch name cannot start with a hyphen.";
            return;
        }

        if (name.EndsWith("."))
        {
            HasValidationError = true;
            ValidationError = "Branch name cannot end with a dot.";
            return;
        }

        // The pattern rejects a leading dot, trailing slash, "..", "//", "@{", backslash, control
        // characters, DEL, space, ~ ^ : ? * [ and a trailing ".lock".
        if (InvalidBranchNamePattern.IsMatch(name))
        {
            HasValidationError = true;
            ValidationError = "Invalid character in the branch name.";
            return;
        }

        // Case-insensitive, so "Main" is reported as a duplicate of an existing "main".
        if (_existingBranchNames.Contains(name))
        {
            HasValidationError = true;
            ValidationError = $"A branch named '{name}' already exists.";
            return;
        }

        // Only the "origin/" prefix is checked: typing "dev" is rejected when "origin/dev" exists.
        if (_existingBranchNames.Contains("origin/" + name))
        {
            HasValidationError = true;
            ValidationError = $"A remote branch named '{name}' already exists.";
            return;
        }

        HasValidationError = false;
        ValidationError = string.Empty;
    }

    private void SetupCommands()
    {
        var canCreate = this.WhenAnyValue(
            x => x.BranchName,
            x => x.HasValidationError,
            (name, hasError) => !string.IsNullOrWhiteSpace(name) && !hasError);

        // The result is the trimmed name; the dialog's caller receives it as the command output.
        CreateCommand = ReactiveCommand.Create(() => BranchName?.Trim(), canCreate);
        // A null result tells the caller the dialog was cancelled.
        CancelCommand = ReactiveCommand.Create(() => (string)null);
    }

    private void PopulateBranches(IEnumerable<IVersionControlBranch> branches, string preferredSelection)
    {
        // Materialized once because the sequence is enumerated three times below.
        var allBranches = branches.ToList();

        _existingBranchNames = new HashSet<string>(
            allBranches.Select(b => b.BranchName),
            StringComparer.OrdinalIgnoreCase);

        _localBranches = allBranches
            .Where(b => !b.IsRemote)
            .Select(b => b.BranchName)
            .OrderBy(DefaultBranchPriority)
            .ThenBy(b => b)
            .ToList();

        _remoteBranches = allBranches
            .Where(b => b.IsRemote)
            .Select(b => b.BranchName)
            .OrderBy(DefaultBranchPriority)
            .ThenBy(b => b)
            .ToList();


        this.RaisePropertyChanged(nameof(BaseBranches));
        this.RaisePropertyChanged(nameof(FilteredBaseBranches));

        // Default selection: prefer a main-line trunk; fall back to the caller's preferred selection.
        string[] localTrunkNames = { "main", "master" };
        string[] remoteTrunkNames = { "origin/main", "origin/master" };

        // Local "main" wins over "master". The matching entry is taken from the list so its own
        // casing is kept.
        var localTrunk = localTrunkNames.FirstOrDefault(t => _localBranches.Contains(t, StringComparer.OrdinalIgnoreCase));
        if (localTrunk != null)
        {
            SelectedBaseBranch = _localBranches.First(b => b.Equals(localTrunk, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            var remoteTrunk = remoteTrunkNames.FirstOrDefault(t => _remoteBranches.Contains(t, StringComparer.OrdinalIgnoreCase));
            if (remoteTrunk != null)
            {
                // Switching to remote first may make the setter pick the first remote entry; the
                // next line then overwrites that with the trunk.
                ShowRemoteBranches = true;
                SelectedBaseBranch = _remoteBranches.First(b => b.Equals(remoteTrunk, StringComparison.OrdinalIgnoreCase));
            }
            else if (!string.IsNullOrEmpty(preferredSelection) && _localBranches.Contains(preferredSelection))
            {
                SelectedBaseBranch = preferredSelection;
            }
            else if (!string.IsNullOrEmpty(preferredSelection) && _remoteBranches.Contains(preferredSelection))
            {
                ShowRemoteBranches = true;
                SelectedBaseBranch = preferredSelection;
            }
            else if (_localBranches.Count > 0)
            {
                SelectedBaseBranch = _localBranches[0];
            }
            else if (_remoteBranches.Count > 0)
            {
                ShowRemoteBranches = true;
                SelectedBaseBranch = _remoteBranches[0];
            }
        }

        // The existing-name set was just replaced, so a name set earlier is checked again against
        // the populated branches.
        UpdateValidationState();
    }

    /// <summary>
    /// Static and compiled once, so it is ready before any instance calls UpdateValidationState,
    /// even though it is declared last.
    /// </summary>
    private static readonly Regex InvalidBranchNamePattern = new Regex(
        @"^\.|/$|\.\.|//|@\{|\\|[\x00-\x1f\x7f ~^:?*\[]|\.lock$",
        RegexOptions.Compiled);
}
