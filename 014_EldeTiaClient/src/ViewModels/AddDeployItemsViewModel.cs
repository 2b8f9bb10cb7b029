/*
 * Holds the state of a dialog for choosing how deploy items are added. The constructor fills the
 * list of offered methods from the repository flags and picks a starting method. The selected
 * method then decides which input section is visible and whether the basket filter is shown. Each
 * method has its own input properties, and each raises change notifications. Confirm and Cancel
 * record the outcome in Confirmed and then call CloseAction, which the host assigns to close the
 * dialog.
 */
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;

namespace EldeTia.Client.ViewModels;

public class AddDeployItemsViewModel : ViewModelBase
{
    public enum AddMethod
    {
        Basket,
        Branch,
        FileSystem,
        Commit,
        Changeset,
        DateRange,
        TaskId,
        WorkItem,
        Label
    }

    /// <summary>
    /// Filled only in the constructor, with Basket and FileSystem always first and the
    /// version-control methods appended after them.
    /// </summary>
    public List<AddMethod> AvailableMethods { get; } = new();

    private AddMethod _selectedMethod;
    public AddMethod SelectedMethod
    {
        get => _selectedMethod;
        set
        {
            // RaiseAndSetIfChanged notifies only when the value differs, but the raises below run
            // on every set. The visibility flags and ShowBasketFilter have no backing fields, so
            // without these raises their bindings would never refresh.
            this.RaiseAndSetIfChanged(ref _selectedMethod, value);
            this.RaisePropertyChanged(nameof(IsBasketVisible));
            this.RaisePropertyChanged(nameof(IsBranchVisible));
            this.RaisePropertyChanged(nameof(IsFileSystemVisible));
            this.RaisePropertyChanged(nameof(IsCommitVisible));
            this.RaisePropertyChanged(nameof(IsChangesetVisible));
            this.RaisePropertyChanged(nameof(IsDateRangeVisible));
            this.RaisePropertyChanged(nameof(IsTaskIdVisible));
            this.RaisePropertyChanged(nameof(IsWorkItemVisible));
            this.RaisePropertyChanged(nameof(IsLabelVisible));
            this.RaisePropertyChanged(nameof(ShowBasketFilter));
        }
    }

    public bool IsBasketVisible => SelectedMethod == AddMethod.Basket;
    public bool IsBranchVisible => SelectedMethod == AddMethod.Branch;
    public bool IsFileSystemVisible => SelectedMethod == AddMethod.FileSystem;
    public bool IsCommitVisible => SelectedMethod == AddMethod.Commit;
    public bool IsChangesetVisible => SelectedMethod == AddMethod.Changeset;
    public bool IsDateRangeVisible => SelectedMethod == AddMethod.DateRange;
    public bool IsTaskIdVisible => SelectedMethod == AddMethod.TaskId;
    public bool IsWorkItemVisible => SelectedMethod == AddMethod.WorkItem;
    public bool IsLabelVisible => SelectedMethod == AddMethod.Label;

    private string _commitFrom = string.Empty;
    public string CommitFrom { get => _commitFrom; set => this.RaiseAndSetIfChanged(ref _commitFrom, value); }

    private string _commitTo = string.Empty;
    public string CommitTo { get => _commitTo; set => this.RaiseAndSetIfChanged(ref _commitTo, value); }

    private string _changesetFrom = string.Empty;
    public string ChangesetFrom { get => _changesetFrom; set => this.RaiseAndSetIfChanged(ref _changesetFrom, value); }

    private string _changesetTo = string.Empty;
    public string ChangesetTo { get => _changesetTo; set => this.RaiseAndSetIfChanged(ref _changesetTo, value); }

    /// <summary>
    /// Both defaults are taken once, in local time, when the object is built, giving a range from
    /// seven days back up to now.
    /// </summary>
    private DateTime? _dateFrom = DateTime.Now.AddDays(-7);
    public DateTime? DateFrom { get => _dateFrom; set => this.RaiseAndSetIfChanged(ref _dateFrom, value); }

    private DateTime? _dateTo = DateTime.Now;
    public DateTime? DateTo { get => _dateTo; set => this.RaiseAndSetIfChanged(ref _dateTo, value); }

    private string _taskId = string.Empty;
    public string TaskId { get => _taskId; set => this.RaiseAndSetIfChanged(ref _taskId, value); }

    /// <summary>
    /// Starts true; nothing in this class reads it.
    /// </summary>
    private bool _recursive = true;
    public bool Recursive { get => _recursive; set => this.RaiseAndSetIfChanged(ref _recursive, value); }

    private string _workItem = string.Empty;
    public string WorkItem { get => _workItem; set => this.RaiseAndSetIfChanged(ref _workItem, value); }

    private string _label = string.Empty;
    public string Label { get => _label; set => this.RaiseAndSetIfChanged(ref _label, value); }

    private bool _useBasketFilter;
    public bool UseBasketFilter { get => _useBasketFilter; set => this.RaiseAndSetIfChanged(ref _useBasketFilter, value); }

    private readonly bool _hasBasketItems;
    /// <summary>
    /// With basket items and Branch selected this is true. With Basket or FileSystem selected it is
    /// false, and it is always false when there were no basket items.
    /// </summary>
    public bool ShowBasketFilter => _hasBasketItems && SelectedMethod != AddMethod.Basket && SelectedMethod != AddMethod.FileSystem;

    public AddDeployItemsViewModel(bool hasVcs, bool isGit, bool isTfs, bool hasTaskTracking, bool hasBasketItems, string? defaultTaskId = null)
    {
        _hasBasketItems = hasBasketItems;
        // A null, empty or whitespace default leaves both fields empty. The backing fields are set
        // directly because nothing is bound yet during construction.
        if (!string.IsNullOrWhiteSpace(defaultTaskId))
        {
            _taskId = defaultTaskId;
            _workItem = defaultTaskId;
        }
        AvailableMethods.Add(AddMethod.Basket);
        AvailableMethods.Add(AddMethod.FileSystem);
        // isGit and isTfs only take effect when hasVcs is true. For example, hasVcs and isGit true
        // with hasTaskTracking false gives Basket, FileSystem, Branch, Commit and DateRange.
        if (hasVcs)
            AvailableMethods.Add(AddMethod.Branch);
        if (hasVcs && isGit)
        {
            AvailableMethods.Add(AddMethod.Commit);
            AvailableMethods.Add(AddMethod.DateRange);
            if (hasTaskTracking)
                AvailableMethods.Add(AddMethod.TaskId);
        }
        if (hasVcs && isTfs)
        {
            AvailableMethods.Add(AddMethod.Changeset);
            AvailableMethods.Add(AddMethod.DateRange);
            AvailableMethods.Add(AddMethod.Label);
            AvailableMethods.Add(AddMethod.WorkItem);
        }
        // Assigned through the property so the visibility flags are raised. Basket is preferred
        // when basket items exist, otherwise FileSystem, and both are always in the list.
        SelectedMethod = hasBasketItems ? AddMethod.Basket : AddMethod.FileSystem;

        // If CloseAction is unset, the command only sets Confirmed and the dialog stays open.
        ConfirmCommand = ReactiveCommand.Create(() =>
        {
            Confirmed = true;
            CloseAction?.Invoke();
        });

        CancelCommand = ReactiveCommand.Create(() =>
        {
            Confirmed = false;
            CloseAction?.Invoke();
        });
    }

    /// <summary>
    /// Stays false until a command runs, so a dialog closed some other way reads as not confirmed.
    /// </summary>
    public bool Confirmed { get; set; }

    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public Action? CloseAction { get; set; }
}
