/*
 * Avalonia window that lets the user either pick an existing branch to switch to or fill in a
 * new-branch form, and closes with a BranchSelectionResult or with null on cancel. Branches are
 * kept in an all-branches list plus local and remote lists, filled by a list constructor or
 * replaced by the OnFetch callback. The visible list is rebuilt from the local or remote list and
 * the filter text after every change. The create-branch view model is built the first time the
 * Create tab is selected, and rebuilt after a successful fetch. Set OnFetch, EnableCreateTab and
 * ConfigureCreateBranch before showing the dialog.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.ViewModels;
using EldeTia.VersionControl.VersionControl.Interfaces;
using ReactiveUI;
using System.Reactive.Disposables;

namespace EldeTia.Client.Views;

public partial class BranchSelectionDialog : Window
{
    /// <summary>
    /// Holds every branch and is the list handed to the create-branch view model; the local and
    /// remote lists below split the same items by IsRemote.
    /// </summary>
    private readonly List<IVersionControlBranch> _allBranches;
    private readonly List<IVersionControlBranch> _localBranches;
    private readonly List<IVersionControlBranch> _remoteBranches;
    private readonly TabControl _outerTabs;
    private readonly TabItem _switchBranchTabItem;
    private readonly TabItem _newBranchTabItem;
    private readonly ListBox _branchListBox;
    private readonly TextBox _filterTextBox;
    private readonly Grid _createBranchPanel;
    private readonly StackPanel _currentBranchPanel;
    private readonly TextBlock _currentBranchText;
    private readonly ToggleButton _localsTab;
    private readonly ToggleButton _remotesTab;
    private readonly Button _switchButton;
    private readonly Button _createButton;
    private readonly Button _cancelButton;
    private readonly Button _fetchButton;
    private readonly Button _fetchCancelButton;

    private readonly Border _busyOverlay;
    /// <summary>
    /// One source per fetch, replaced on each Fetch click; the Cancel button on the busy overlay
    /// and OnClosed cancel through it.
    /// </summary>
    private CancellationTokenSource? _fetchCts;
    private readonly CompositeDisposable _disposables = new();
    /// <summary>
    /// Chooses which of the local or remote lists UpdateBranchList reads; starts on locals.
    /// </summary>
    private bool _showingLocals = true;
    private string? _currentBranchName;
    private string? _branchNameTemplate;
    private string? _defaultTaskId;
    private CreateBranchDialogViewModel? _createBranchViewModel;
    /// <summary>
    /// Set only by the two list constructors, so the create view model is never built while the
    /// lists are still empty, for example when only the parameterless constructor ran.
    /// </summary>
    private bool _branchesPopulated;

    /// <summary>
    /// Wraps a bare branch name for the string constructor; the summary is just the name, and
    /// RemoteBranchName is empty for local entries.
    /// </summary>
    private sealed class SimpleBranch : IVersionControlBranch
    {
        public string BranchName { get; }
        public bool IsRemote { get; }
        public string BranchSummary => BranchName;
        public string RemoteBranchName => IsRemote ? BranchName : string.Empty;

        public SimpleBranch(string name, bool isRemote)
        {
            BranchName = name;
            IsRemote = isRemote;
        }
    }

    /// <summary>
    /// Callback invoked when the user clicks Fetch. The dialog will set the new branch list when the task completes.
    /// If null, the Fetch button is hidden.
    /// </summary>
    public Func<CancellationToken, Task<IEnumerable<IVersionControlBranch>>>? OnFetch
    {
        get => _onFetch;
        set
        {
            _onFetch = value;
            _fetchButton.IsVisible = value != null;
        }
    }

    private Func<CancellationToken, Task<IEnumerable<IVersionControlBranch>>>? _onFetch;

    private bool _enableCreateTab;

    /// <summary>
    /// When true, the Create Branch tab is shown.
    /// Use <see cref="ConfigureCreateBranch"/> to set policy-driven defaults.
    /// </summary>
    public bool EnableCreateTab
    {
        get => _enableCreateTab;
        set
        {
            _enableCreateTab = value;
            _newBranchTabItem.IsVisible = value;
            // Hiding the tab while it is selected moves back to the Switch tab; that raises
            // SelectionChanged, so the footer swaps back to the Switch button.
            if (!value && _outerTabs.SelectedItem == _newBranchTabItem)
                _outerTabs.SelectedItem = _switchBranchTabItem;
        }
    }

    /// <summary>
    /// Configures policy-driven defaults for the Create Branch tab. Call before showing the dialog.
    /// </summary>
    public void ConfigureCreateBranch(string branchNameTemplate, string defaultTaskId)
    {
        // These values are read only when the view model is built, so setting them after the
        // Create tab was first opened has no effect until a fetch rebuilds it.
        _branchNameTemplate = branchNameTemplate;
        _defaultTaskId = defaultTaskId;
    }

    /// <summary>
    /// Parameterless constructor for XAML compilation.
    /// </summary>
    public BranchSelectionDialog()
    {
        // Controls are looked up by name after the XAML loads; the null-forgiving operator means a
        // missing name surfaces later as a NullReferenceException, not here.
        InitializeComponent();
        _allBranches = [];
        _localBranches = [];
        _remoteBranches = [];

        _outerTabs = this.FindControl<TabControl>("OuterTabs")!;
        _switchBranchTabItem = this.FindControl<TabItem>("SwitchBranchTabItem")!;
        _newBranchTabItem = this.FindControl<TabItem>("NewBranchTabItem")!;
        _branchListBox = this.FindControl<ListBox>("BranchListBox")!;
        _filterTextBox = this.FindControl<TextBox>("FilterTextBox")!;
        _localsTab = this.FindControl<ToggleButton>("LocalsTab")!;
        _remotesTab = this.FindControl<ToggleButton>("RemotesTab")!;
        _createBranchPanel = this.FindControl<Grid>("CreateBranchPanel")!;
        _currentBranchPanel = this.FindControl<StackPanel>("CurrentBranchPanel")!;
        _currentBranchText = this.FindControl<TextBlock>("CurrentBranchText")!;
        _switchButton = this.FindControl<Button>("SwitchButton")!;
        _createButton = this.FindControl<Button>("CreateButton")!;
        _cancelButton = this.FindControl<Button>("CancelButton")!;
        _fetchButton = this.FindControl<Button>("FetchButton")!;
        _busyOverlay = this.FindControl<Border>("BusyOverlay")!;
        _fetchCancelButton = this.FindControl<Button>("FetchCancelButton")!;
        // Wired here rather than in SetupEventHandlers, so it is attached for every constructor.
        _fetchCancelButton.Click += OnFetchCancelClick;

        _outerTabs.SelectionChanged += OnOuterTabChanged;
    }

    /// <summary>
    /// Constructor that takes a list of branch names.
    /// </summary>
    /// <param name="branches">List of branch names.</param>
    /// <param name="actionLabel">Optional label for the action button (defaults to "Switch").</param>
    public BranchSelectionDialog(IEnumerable<string> branches, string? actionLabel = null) : this()
    {
        // Every name is treated as local, so the remote list stays empty, and with no current
        // branch name every entry can be switched to.
        foreach (var b in branches)
        {
            _localBranches.Add(new SimpleBranch(b, isRemote: false));
        }
        _allBranches.AddRange(_localBranches);
        _branchesPopulated = true;

        if (!string.IsNullOrEmpty(actionLabel))
        {
            _switchButton.Content = actionLabel;
        }

        // Runs once per dialog; calling it again would subscribe each handler twice.
        SetupEventHandlers();
        UpdateBranchList();
        UpdateFooterButtons();

        _currentBranchText.Text = "(unknown)";
    }

    /// <summary>
    /// Constructor that takes version control branches.
    /// </summary>
    /// <param name="branches">List of version control branches.</param>
    /// <param name="currentBranch">Name of the currently checked out branch.</param>
    /// <param name="actionLabel">Optional label for the action button (defaults to "Switch").</param>
    public BranchSelectionDialog(IEnumerable<IVersionControlBranch> branches, string? currentBranch = null, string? actionLabel = null)
        : this()
    {
        _currentBranchName = currentBranch;

        // Same local/remote split that OnFetchClick repeats when it replaces the lists.
        foreach (var b in branches)
        {
            _allBranches.Add(b);
            if (b.IsRemote)
            {
                _remoteBranches.Add(b);
            }
            else
            {
                _localBranches.Add(b);
            }
        }
        _branchesPopulated = true;

        if (!string.IsNullOrEmpty(actionLabel))
        {
            _switchButton.Content = actionLabel;
        }

        SetupEventHandlers();
        UpdateBranchList();
        UpdateFooterButtons();

        _currentBranchText.Text = string.IsNullOrEmpty(currentBranch) ? "(unknown)" : currentBranch;
    }

    private void SetupEventHandlers()
    {
        _filterTextBox.TextChanged += OnFilterTextChanged;
        _localsTab.Click += OnLocalsTabClick;
        _remotesTab.Click += OnRemotesTabClick;
        _branchListBox.DoubleTapped += OnListBoxDoubleTapped;
        _branchListBox.SelectionChanged += OnSelectionChanged;
        _switchButton.Click += OnSwitchClick;
        _createButton.Click += OnCreateClick;
        _cancelButton.Click += OnCancelClick;
        _fetchButton.Click += OnFetchClick;
    }

    private void OnOuterTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Builds the view model on the first visit to the Create tab only after the branch lists
        // are filled.
        if (_branchesPopulated && _outerTabs.SelectedItem == _newBranchTabItem)
            EnsureCreateBranchViewModel();

        UpdateFooterButtons();
    }

    /// <summary>
    /// Switches the footer buttons to reflect the currently selected outer tab.
    /// The Create button is shown when the Create Branch tab is active; the Switch button otherwise.
    /// </summary>
    private void UpdateFooterButtons()
    {
        // Exactly one of the Switch and Create buttons is visible at a time.
        var inCreateTab = _outerTabs.SelectedItem == _newBranchTabItem;
        _switchButton.IsVisible = !inCreateTab;
        _createButton.IsVisible = inCreateTab;
    }

    /// <summary>
    /// Creates the <see cref="CreateBranchDialogViewModel"/> on first activation of the Create Branch tab.
    /// Subscribing here rather than in the constructor prevents validation from surfacing on dialog open.
    /// </summary>
    private void EnsureCreateBranchViewModel()
    {
        // Runs once; OnFetchClick sets the field back to null to force a rebuild.
        if (_createBranchViewModel != null)
            return;

        _createBranchViewModel = new CreateBranchDialogViewModel(
            _allBranches, _currentBranchName, _branchNameTemplate, _defaultTaskId);
        _createBranchPanel.DataContext = _createBranchViewModel;

        // WhenAnyValue emits the current values on subscribe and again on each change of the name
        // or the validation flag. The subscription is disposed with the others when the window
        // closes.
        var subscription = _createBranchViewModel
            .WhenAnyValue(x => x.BranchName, x => x.HasValidationError)
            .Subscribe(_ => UpdateCreateButtonEnabled());
        _disposables.Add(subscription);

        UpdateCreateButtonEnabled();
    }

    private void UpdateCreateButtonEnabled()
    {
        if (_createBranchViewModel == null) return;
        // For example, a name of "  " or any validation error disables Create; OnCreateClick
        // checks both again.
        _createButton.IsEnabled = !string.IsNullOrWhiteSpace(_createBranchViewModel.BranchName)
                                  && !_createBranchViewModel.HasValidationError;
    }

    private void OnLocalsTabClick(object? sender, RoutedEventArgs e)
    {
        _showingLocals = true;
        _localsTab.IsChecked = true;
        _remotesTab.IsChecked = false;
        UpdateBranchList();
    }

    private void OnRemotesTabClick(object? sender, RoutedEventArgs e)
    {
        _showingLocals = false;
        _localsTab.IsChecked = false;
        _remotesTab.IsChecked = true;
        UpdateBranchList();
    }

    private async void OnFetchClick(object? sender, RoutedEventArgs e)
    {
        if (OnFetch == null) return;

        // The Fetch button stays disabled while a fetch runs, so this normally disposes only a
        // source left from an earlier fetch.
        _fetchCts?.Dispose();
        _fetchCts = new CancellationTokenSource();
        // A local copy lets the finally block tell whether _fetchCts still belongs to this fetch.
        var cts = _fetchCts;

        _busyOverlay.IsVisible = true;
        _fetchButton.IsEnabled = false;
        _fetchCancelButton.IsEnabled = true;

        try
        {
            // The lists are cleared only after the callback returns, so a cancelled or failed
            // fetch leaves the old lists and the view model as they were.
            var branches = await OnFetch(cts.Token);
            _allBranches.Clear();
            _localBranches.Clear();
            _remoteBranches.Clear();
            foreach (var b in branches)
            {
                _allBranches.Add(b);
                if (b.IsRemote)
                    _remoteBranches.Add(b);
                else
                    _localBranches.Add(b);
            }
            UpdateBranchList();

            // Rebuild the create-branch view model so it uses the refreshed branch list.
            if (_createBranchViewModel != null)
            {
                // Dropping the old view model and DataContext first makes
                // EnsureCreateBranchViewModel build a fresh one from the new _allBranches.
                _createBranchViewModel = null;
                _createBranchPanel.DataContext = null;
                EnsureCreateBranchViewModel();
            }
        }
        catch (OperationCanceledException)
        {
            // Fetch was cancelled — silently restore state.
        }
        catch
        {
            // Fetch failed — silently keep existing branch list.
        }
        finally
        {
            _busyOverlay.IsVisible = false;
            _fetchButton.IsEnabled = true;
            // If the window closed during the fetch, OnClosed has already disposed and cleared
            // _fetchCts, so this check skips a second dispose.
            if (_fetchCts == cts)
            {
                _fetchCts.Dispose();
                _fetchCts = null;
            }
        }
    }

    private void OnFetchCancelClick(object? sender, RoutedEventArgs e)
    {
        // Disabled at once so the cancel request is not sent twice; the next fetch enables it
        // again.
        _fetchCancelButton.IsEnabled = false;
        _fetchCts?.Cancel();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels a running fetch before disposing, so the awaited callback can stop; the finally
        // block in OnFetchClick then sees the field cleared.
        _fetchCts?.Cancel();
        _fetchCts?.Dispose();
        _fetchCts = null;
        _disposables.Dispose();
        base.OnClosed(e);
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void OnFilterTextChanged(object? sender, TextChangedEventArgs e) => UpdateBranchList();

    private void UpdateBranchList()
    {
        // Matching is a case-insensitive substring test, for example " Feat " becomes "feat" and
        // matches "feature/login"; an empty filter keeps every branch, sorted by name.
        var filterText = _filterTextBox.Text?.Trim().ToLowerInvariant() ?? "";
        var branches = _showingLocals ? _localBranches : _remoteBranches;

        var filteredBranches = branches
            .Where(b => string.IsNullOrEmpty(filterText) || b.BranchName.ToLowerInvariant().Contains(filterText))
            .OrderBy(b => b.BranchName)
            .ToList();

        // Each item gets the current branch name, so the list can mark the checked-out branch.
        var itemModels = filteredBranches.Select(b => new BranchItemModel(b, _currentBranchName)).ToList();

        _branchListBox.ItemsSource = itemModels;
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var item = _branchListBox.SelectedItem as BranchItemModel;
        var selectedBranch = item?.BranchName;
        // Switch is enabled only when the selected branch differs from the current one; with the
        // current branch selected, or nothing selected, it stays disabled.
        _switchButton.IsEnabled = !string.IsNullOrEmpty(selectedBranch) && selectedBranch != _currentBranchName;
    }

    private void OnListBoxDoubleTapped(object? sender, TappedEventArgs e) => ConfirmSelection();
    private void OnSwitchClick(object? sender, RoutedEventArgs e) => ConfirmSelection();
    /// <summary>
    /// A null result tells the caller the user cancelled.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);

    private void ConfirmSelection()
    {
        var item = _branchListBox.SelectedItem as BranchItemModel;
        var selectedBranch = item?.BranchName;
        // Double-tap goes through the same check as the Switch button, so double-tapping the
        // current branch does nothing.
        if (string.IsNullOrEmpty(selectedBranch) || selectedBranch == _currentBranchName)
        {
            return;
        }
        Close(new BranchSelectionResult(BranchSelectionMode.Switch, selectedBranch));
    }

    private void OnCreateClick(object? sender, RoutedEventArgs e)
    {
        if (_createBranchViewModel == null) return;

        // The name is trimmed before the check, so a name of only spaces never closes the dialog.
        var branchName = _createBranchViewModel.BranchName?.Trim();
        if (string.IsNullOrWhiteSpace(branchName) || _createBranchViewModel.HasValidationError)
            return;

        // A blank work item id is passed as null, any other id trimmed.
        Close(new BranchSelectionResult(
            BranchSelectionMode.Create,
            branchName,
            _createBranchViewModel.SelectedBaseBranch,
            _createBranchViewModel.CheckoutAfterCreate,
            string.IsNullOrWhiteSpace(_createBranchViewModel.WorkItemId)
                ? null
                : _createBranchViewModel.WorkItemId.Trim()));
    }
}
