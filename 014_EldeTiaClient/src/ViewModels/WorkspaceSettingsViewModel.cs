/*
 * Loads the current workspace's configuration into editable properties and observable collections,
 * then snapshots them so each settings sub-tab can report whether it differs from what was loaded.
 * The constructor must run in a set order: LoadFromWorkspace fills the values and takes the
 * snapshot, SetupValidation and SetupCollectionTracking attach change handlers, and then reactive
 * pipelines recompute the per-tab dirty flags, the overall IsDirty, live previews and command
 * enablement. SaveAsync writes the values back in two steps, the configuration through Save and
 * the workflow and metadata-table values through SaveJson, then re-snapshots and closes. Reset
 * restores every value and collection from the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Workspace;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;

namespace EldeTia.Client.ViewModels;

/// <summary>
/// ViewModel for the Workspace Settings tab with dirty tracking per sub-tab,
/// template elements, path elements, case formatting, search-replace, and Git workspace flag.
/// </summary>
public class WorkspaceSettingsViewModel : ViewModelBase
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The services stay null only when the parameterless constructor is used; the main constructor
    /// rejects null for the first two, while the user-settings service may stay null.
    /// </summary>
    private readonly IWorkspaceService? _workspaceService;
    private readonly INotificationService? _notificationService;
    private readonly IWorkspaceUserSettingsService? _workspaceUserSettingsService;
    /// <summary>
    /// Set once from the constructor; it picks the dialog title and makes an empty workspace name a
    /// validation error.
    /// </summary>
    private readonly bool _isNewWorkspace;

    // === Snapshot: General ===
    private string _savedWorkspaceName = string.Empty;
    /// <summary>
    /// The _saved* fields hold the values captured by TakeSnapshot. The Check*Dirty methods compare
    /// the live properties against them, and Reset copies them back.
    /// </summary>
    private bool _savedRequireTaskIdOnCommit;
    private bool _savedUseUnixStyleLineEndings;
    private bool _savedInverseReversal;
    private bool _savedDeploymentFileBranchAssociation;
    private string _savedBranchNamingRegexp = string.Empty;
    private string _savedComponentPath = string.Empty;
    private string _savedReversalPath = string.Empty;
    private string _savedAuditTableName = string.Empty;
    private string _savedReversalTableName = string.Empty;
    private string _savedSummaryTableName = string.Empty;

    // === Snapshot: Paths (collections) ===
    private List<TemplateElement> _savedTemplateElements = new();
    /// <summary>
    /// The snapshot collections hold model copies made by ToModel, so later edits to the row view
    /// models do not change them; dirty checks compare them element by element and in order.
    /// </summary>
    private List<PathElement> _savedPathElements = new();

    // === Snapshot: Formatting ===
    private CaseFormatting _savedCaseFormatting;
    private bool _savedEnforceSingleSpace;
    /// <summary>
    /// Search-replace rows are snapshotted as models, like the template and path rows, and belong
    /// to the Formatting tab's dirty check.
    /// </summary>
    private List<SearchReplaceItem> _savedSearchReplaceItems = new();

    // === Snapshot: Release ===
    private bool _savedReleaseAttachmentMode;
    /// <summary>
    /// Only the attachment flag is saved; Reset derives workspace mode as its opposite.
    /// </summary>
    private string _savedReleaseFolderPattern = string.Empty;
    private string _savedReleaseLabelFormat = string.Empty;
    private string _savedReleasePipelineName = string.Empty;
    private string _savedReleasePipelineBranch = string.Empty;

    // === Snapshot: MCP ===
    private List<string> _savedMetadataTables = new();

    // === Observable fields ===

    /// <summary>Gets or sets the display name for the workspace.</summary>
    private string _workspaceName = string.Empty;
    /// <summary>
    /// Tracked by the General tab's dirty check; for a new workspace an empty or whitespace name
    /// fails validation.
    /// </summary>
    public string WorkspaceName
    {
        get => _workspaceName;
        set => this.RaiseAndSetIfChanged(ref _workspaceName, value);
    }

    private bool _isWorkspaceNameEditable;
    public bool IsWorkspaceNameEditable
    {
        get => _isWorkspaceNameEditable;
        set => this.RaiseAndSetIfChanged(ref _isWorkspaceNameEditable, value);
    }

    private bool _requireTaskIdOnCommit;
    public bool RequireTaskIdOnCommit
    {
        get => _requireTaskIdOnCommit;
        set => this.RaiseAndSetIfChanged(ref _requireTaskIdOnCommit, value);
    }

    private bool _useUnixStyleLineEndings;
    public bool UseUnixStyleLineEndings
    {
        get => _useUnixStyleLineEndings;
        set => this.RaiseAndSetIfChanged(ref _useUnixStyleLineEndings, value);
    }

    private bool _inverseReversal;
    public bool InverseReversal
    {
        get => _inverseReversal;
        set => this.RaiseAndSetIfChanged(ref _inverseReversal, value);
    }

    private bool _deploymentFileBranchAssociation;
    public bool DeploymentFileBranchAssociation
    {
        get => _deploymentFileBranchAssociation;
        set => this.RaiseAndSetIfChanged(ref _deploymentFileBranchAssociation, value);
    }

    private string _branchNamingRegexp = string.Empty;
    public string BranchNamingRegexp
    {
        get => _branchNamingRegexp;
        set => this.RaiseAndSetIfChanged(ref _branchNamingRegexp, value);
    }

    private string _auditTableName = string.Empty;
    public string AuditTableName
    {
        get => _auditTableName;
        set => this.RaiseAndSetIfChanged(ref _auditTableName, value);
    }

    private string _reversalTableName = string.Empty;
    public string ReversalTableName
    {
        get => _reversalTableName;
        set => this.RaiseAndSetIfChanged(ref _reversalTableName, value);
    }

    private string _summaryTableName = string.Empty;
    public string SummaryTableName
    {
        get => _summaryTableName;
        set => this.RaiseAndSetIfChanged(ref _summaryTableName, value);
    }

    private string _componentPath = string.Empty;
    public string ComponentPath
    {
        get => _componentPath;
        set => this.RaiseAndSetIfChanged(ref _componentPath, value);
    }

    private string _reversalPath = string.Empty;
    public string ReversalPath
    {
        get => _reversalPath;
        set => this.RaiseAndSetIfChanged(ref _reversalPath, value);
    }

    /// <summary>
    /// Rows are added and removed by the template commands, Reset and LoadFromWorkspace; each added
    /// row's Path and IsEnabled changes are watched by SetupCollectionTracking.
    /// </summary>
    public ObservableCollection<TemplateElementViewModel> TemplateElements { get; } = new();

    private TemplateElementViewModel? _selectedTemplateElement;
    public TemplateElementViewModel? SelectedTemplateElement
    {
        get => _selectedTemplateElement;
        set => this.RaiseAndSetIfChanged(ref _selectedTemplateElement, value);
    }

    public ObservableCollection<PathElementViewModel> PathElements { get; } = new();

    private PathElementViewModel? _selectedPathElement;
    public PathElementViewModel? SelectedPathElement
    {
        get => _selectedPathElement;
        set => this.RaiseAndSetIfChanged(ref _selectedPathElement, value);
    }

    private CaseFormatting _selectedCaseFormatting;
    public CaseFormatting SelectedCaseFormatting
    {
        get => _selectedCaseFormatting;
        set => this.RaiseAndSetIfChanged(ref _selectedCaseFormatting, value);
    }

    /// <summary>
    /// Lists every CaseFormatting value once, in the order Enum.GetValues returns them.
    /// </summary>
    public ObservableCollection<CaseFormatting> CaseFormattingOptions { get; } =
        new(Enum.GetValues<CaseFormatting>());

    private bool _enforceSingleSpace;
    public bool EnforceSingleSpace
    {
        get => _enforceSingleSpace;
        set => this.RaiseAndSetIfChanged(ref _enforceSingleSpace, value);
    }

    public ObservableCollection<SearchReplaceItemViewModel> SearchReplaceItems { get; } = new();

    private SearchReplaceItemViewModel? _selectedSearchReplaceItem;
    public SearchReplaceItemViewModel? SelectedSearchReplaceItem
    {
        get => _selectedSearchReplaceItem;
        set => this.RaiseAndSetIfChanged(ref _selectedSearchReplaceItem, value);
    }

    /// <summary>
    /// Set only by the constructor and not read anywhere else in this class.
    /// </summary>
    public bool IsGitWorkspace { get; }

    /// <summary>
    /// Filled from the workspace file name on load; it is not in the snapshot, so it never marks a
    /// tab dirty, and SaveAsync does not write it back.
    /// </summary>
    private string _workspaceFilePath = string.Empty;
    public string WorkspaceFilePath
    {
        get => _workspaceFilePath;
        set => this.RaiseAndSetIfChanged(ref _workspaceFilePath, value);
    }

    /// <summary>
    /// Holds the tab index to show on open; nothing in this class reads it.
    /// </summary>
    private int _initialTab;
    /// <summary>
    /// Gets or sets which tab to show when the dialog opens.
    /// </summary>
    public int InitialTab
    {
        get => _initialTab;
        set => this.RaiseAndSetIfChanged(ref _initialTab, value);
    }

    // === Release ===

    private bool _isReleaseAttachmentMode;

    /// <summary>Gets or sets whether deployment files are stored as attachments.</summary>
    public bool IsReleaseAttachmentMode
    {
        get => _isReleaseAttachmentMode;
        // Setting this to true clears workspace mode. That setter only acts on true, so the two
        // setters cannot call each other back and forth. Setting it to false leaves the other flag
        // as it is, so both can end up false.
        set
        {
            this.RaiseAndSetIfChanged(ref _isReleaseAttachmentMode, value);
            if (value) IsReleaseWorkspaceMode = false;
        }
    }

    /// <summary>
    /// The opposite of attachment mode. SaveAsync writes "Workspace" storage only when this is
    /// true, and validation requires a folder pattern while it is set.
    /// </summary>
    private bool _isReleaseWorkspaceMode;

    /// <summary>Gets or sets whether deployment files are stored in the workspace location.</summary>
    public bool IsReleaseWorkspaceMode
    {
        get => _isReleaseWorkspaceMode;
        set
        {
            this.RaiseAndSetIfChanged(ref _isReleaseWorkspaceMode, value);
            if (value) IsReleaseAttachmentMode = false;
        }
    }

    private string _releaseFolderPattern = string.Empty;

    /// <summary>Gets or sets the folder naming pattern (supports {TaskId} and/or {WorkItem} tokens).</summary>
    public string ReleaseFolderPattern
    {
        get => _releaseFolderPattern;
        set => this.RaiseAndSetIfChanged(ref _releaseFolderPattern, value);
    }

    /// <summary>
    /// Recomputed by a subscription in the constructor whenever ReleaseFolderPattern changes.
    /// </summary>
    private string _releaseFolderPreview = string.Empty;

    /// <summary>Gets the live preview of the folder name with sample values.</summary>
    public string ReleaseFolderPreview
    {
        get => _releaseFolderPreview;
        private set => this.RaiseAndSetIfChanged(ref _releaseFolderPreview, value);
    }

    private string _releaseLabelFormat = string.Empty;

    /// <summary>Gets or sets the label format.</summary>
    public string ReleaseLabelFormat
    {
        get => _releaseLabelFormat;
        set => this.RaiseAndSetIfChanged(ref _releaseLabelFormat, value);
    }

    /// <summary>
    /// Recomputed whenever ReleaseLabelFormat changes; a blank format shows a fixed message instead
    /// of a resolved label.
    /// </summary>
    private string _releaseLabelPreview = string.Empty;

    /// <summary>Gets the live preview of the label with sample values.</summary>
    public string ReleaseLabelPreview
    {
        get => _releaseLabelPreview;
        private set => this.RaiseAndSetIfChanged(ref _releaseLabelPreview, value);
    }

    private string _releasePipelineName = string.Empty;

    /// <summary>Gets or sets the pipeline name.</summary>
    public string ReleasePipelineName
    {
        get => _releasePipelineName;
        set => this.RaiseAndSetIfChanged(ref _releasePipelineName, value);
    }

    private string _releasePipelineBranch = string.Empty;

    /// <summary>Gets or sets the release pipeline branch.</summary>
    public string ReleasePipelineBranch
    {
        get => _releasePipelineBranch;
        set => this.RaiseAndSetIfChanged(ref _releasePipelineBranch, value);
    }

    // === Dirty flags per sub-tab ===

    private bool _isGeneralTabDirty;
    /// <summary>
    /// The dirty flags have private setters. They are driven by the constructor's pipelines and the
    /// per-row subscriptions, and TakeSnapshot clears them.
    /// </summary>
    public bool IsGeneralTabDirty
    {
        get => _isGeneralTabDirty;
        private set => this.RaiseAndSetIfChanged(ref _isGeneralTabDirty, value);
    }

    private bool _isPathsTabDirty;
    public bool IsPathsTabDirty
    {
        get => _isPathsTabDirty;
        private set => this.RaiseAndSetIfChanged(ref _isPathsTabDirty, value);
    }

    private bool _isFormattingTabDirty;
    public bool IsFormattingTabDirty
    {
        get => _isFormattingTabDirty;
        private set => this.RaiseAndSetIfChanged(ref _isFormattingTabDirty, value);
    }

    private bool _isReleaseTabDirty;
    public bool IsReleaseTabDirty
    {
        get => _isReleaseTabDirty;
        private set => this.RaiseAndSetIfChanged(ref _isReleaseTabDirty, value);
    }

    // === MCP ===

    public ObservableCollection<MetadataTableItemViewModel> MetadataTableItems { get; } = new();

    private MetadataTableItemViewModel? _selectedMetadataTableItem;
    public MetadataTableItemViewModel? SelectedMetadataTableItem
    {
        get => _selectedMetadataTableItem;
        set => this.RaiseAndSetIfChanged(ref _selectedMetadataTableItem, value);
    }

    /// <summary>
    /// Depends only on the membership and TableName of MetadataTableItems.
    /// </summary>
    private bool _isMcpTabDirty;
    public bool IsMcpTabDirty
    {
        get => _isMcpTabDirty;
        private set => this.RaiseAndSetIfChanged(ref _isMcpTabDirty, value);
    }

    // === Validation ===

    private string _validationError = string.Empty;
    /// <summary>
    /// Holds the first failing rule's message from UpdateValidationState, or empty when every rule
    /// passes.
    /// </summary>
    public string ValidationError
    {
        get => _validationError;
        private set => this.RaiseAndSetIfChanged(ref _validationError, value);
    }

    /// <summary>
    /// Feeds the canSave condition, so Save stays disabled while this is true.
    /// </summary>
    private bool _hasValidationError;
    public bool HasValidationError
    {
        get => _hasValidationError;
        private set => this.RaiseAndSetIfChanged(ref _hasValidationError, value);
    }

    // === Commands ===

    public ReactiveCommand<Unit, bool> SaveCommand { get; }

    public ReactiveCommand<Unit, Unit> ResetCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public ReactiveCommand<Unit, Unit> AddTemplateCommand { get; }

    public ReactiveCommand<Unit, Unit> DeleteTemplateCommand { get; }

    public ReactiveCommand<Unit, Unit> AddPathFilterCommand { get; }

    public ReactiveCommand<Unit, Unit> DeletePathFilterCommand { get; }

    public ReactiveCommand<Unit, Unit> AddSearchReplaceCommand { get; }

    public ReactiveCommand<Unit, Unit> DeleteSearchReplaceCommand { get; }

    public ReactiveCommand<Unit, Unit> AddMetadataTableCommand { get; }

    public ReactiveCommand<Unit, Unit> DeleteMetadataTableCommand { get; }

    /// <summary>
    /// Leaves every service null and gives each command a no-op action. Nothing is loaded, tracked
    /// or saved, and SaveCommand just returns true.
    /// </summary>
    public WorkspaceSettingsViewModel()
    {
        Title = "Workspace Settings";
        SaveCommand = ReactiveCommand.Create<bool>(() => true);
        ResetCommand = ReactiveCommand.Create(() => { });
        CancelCommand = ReactiveCommand.Create(() => { });
        AddTemplateCommand = ReactiveCommand.Create(() => { });
        DeleteTemplateCommand = ReactiveCommand.Create(() => { });
        AddPathFilterCommand = ReactiveCommand.Create(() => { });
        DeletePathFilterCommand = ReactiveCommand.Create(() => { });
        AddSearchReplaceCommand = ReactiveCommand.Create(() => { });
        DeleteSearchReplaceCommand = ReactiveCommand.Create(() => { });
        AddMetadataTableCommand = ReactiveCommand.Create(() => { });
        DeleteMetadataTableCommand = ReactiveCommand.Create(() => { });
    }

    /// <summary>
    /// Wires the full editor. Both required services are null-checked first, because
    /// LoadFromWorkspace and SaveAsync dereference them.
    /// </summary>
    public WorkspaceSettingsViewModel(
        IWorkspaceService workspaceService,
        INotificationService notificationService,
        IWorkspaceUserSettingsService? workspaceUserSettingsService = null,
        bool isNewWorkspace = false,
        bool isGitWorkspace = false)
    {
        _workspaceService = workspaceService ?? throw new ArgumentNullException(nameof(workspaceService));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _workspaceUserSettingsService = workspaceUserSettingsService;
        _isNewWorkspace = isNewWorkspace;
        IsGitWorkspace = isGitWorkspace;

        // A new workspace gets its own title, and its empty-name check is enabled through
        // _isNewWorkspace.
        Title = isNewWorkspace ? "New Workspace" : "Workspace Settings";
        IsWorkspaceNameEditable = true;

        // Load configuration from workspace
        LoadFromWorkspace();

        // Setup validation
        SetupValidation();
        // This runs after LoadFromWorkspace, so its loop over existing rows also subscribes to the
        // rows just loaded. The General pipeline that follows joins nine properties through
        // WhenAnyValue plus CombineLatest, because one WhenAnyValue call here takes five
        // selectors. Since both sides emit their current values at subscription, the flag is
        // computed once right away against the snapshot, which gives false.
        SetupCollectionTracking();

        // Per-tab dirty tracking
        this.WhenAnyValue(
            x => x.WorkspaceName,
            x => x.RequireTaskIdOnCommit,
            x => x.UseUnixStyleLineEndings,
            x => x.InverseReversal,
            x => x.DeploymentFileBranchAssociation,
            (name, require, unix, inverse, deploy) => (name, require, unix, inverse, deploy))
            .CombineLatest(
                this.WhenAnyValue(x => x.BranchNamingRegexp, x => x.AuditTableName, x => x.ReversalTableName, x => x.SummaryTableName),
                (_, _) => CheckGeneralDirty())
            .Subscribe(d => { IsGeneralTabDirty = d; });

        // Component and reversal paths are checked with the Paths tab's collections, not with
        // General, even though their snapshot fields sit in the General group.
        var pathsScalarDirty = this.WhenAnyValue(
            x => x.ComponentPath,
            x => x.ReversalPath)
            .Select(_ => CheckPathsDirty());

        // Collections need their own observables
        var templatesDirty = Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>(TemplateElements, nameof(TemplateElements.CollectionChanged))
            .Select(_ => Unit.Default)
            .StartWith(Unit.Default);
        // StartWith gives each collection stream an initial value. CombineLatest emits only after
        // every source has produced a value, so without it the Paths flag would not update until
        // both collections had changed at least once.
        var pathsDirty = Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>(PathElements, nameof(PathElements.CollectionChanged))
            .Select(_ => Unit.Default)
            .StartWith(Unit.Default);

        // Any change to either scalar path or to either collection's membership triggers a full
        // recomputation through CheckPathsDirty; edits inside a row are handled by
        // SetupCollectionTracking.
        pathsScalarDirty
            .CombineLatest(templatesDirty, pathsDirty, (_, _, _) => CheckPathsDirty())
            .Subscribe(d => { IsPathsTabDirty = d; });

        // This also starts with a value, so the Formatting pipeline below can emit before any
        // search-replace row is added or removed.
        var searchItemsDirty = Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>(SearchReplaceItems, nameof(SearchReplaceItems.CollectionChanged))
            .Select(_ => Unit.Default)
            .StartWith(Unit.Default);

        // Case formatting and the single-space flag are combined with membership changes to the
        // search-replace rows; edits inside a row update the same flag from
        // SetupCollectionTracking.
        this.WhenAnyValue(x => x.SelectedCaseFormatting, x => x.EnforceSingleSpace)
            .CombineLatest(searchItemsDirty, (_, _) => CheckFormattingDirty())
            .Subscribe(d => { IsFormattingTabDirty = d; });

        // The Release tab tracks the attachment flag but not the workspace flag. Because the
        // setters keep the two flags from both being true, a change in mode usually shows up as a
        // change in attachment.
        this.WhenAnyValue(
            x => x.IsReleaseAttachmentMode,
            x => x.ReleaseFolderPattern,
            x => x.ReleaseLabelFormat,
            x => x.ReleasePipelineName,
            x => x.ReleasePipelineBranch,
            (attach, folder, label, pipeline, branch) => (attach, folder, label, pipeline, branch))
            .Select(_ => CheckReleaseDirty())
            .Subscribe(d => { IsReleaseTabDirty = d; });

        // The MCP tab has no scalar inputs, so its flag depends only on this stream and on the
        // per-row TableName subscriptions.
        var metadataTablesDirty = Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>(MetadataTableItems, nameof(MetadataTableItems.CollectionChanged))
            .Select(_ => Unit.Default)
            .StartWith(Unit.Default);

        metadataTablesDirty
            .Select(_ => CheckMcpDirty())
            .Subscribe(d => { IsMcpTabDirty = d; });

        // Live preview for release pattern tokens
        this.WhenAnyValue(x => x.ReleaseFolderPattern)
            .Subscribe(pattern =>
            {
                // Token replacement ignores case and uses the sample value 12345, so
                // "REL-{taskid}" previews as "REL-12345". A blank pattern gives an empty preview.
                ReleaseFolderPreview = string.IsNullOrWhiteSpace(pattern)
                    ? string.Empty
                    : pattern
                        .Replace("{TaskId}", "12345", StringComparison.OrdinalIgnoreCase)
                        .Replace("{WorkItem}", "12345", StringComparison.OrdinalIgnoreCase);
            });

        this.WhenAnyValue(x => x.ReleaseLabelFormat)
            .Subscribe(format =>
            {
                // A blank or whitespace format means no label, and the preview says so instead of
                // calling the resolver.
                if (string.IsNullOrWhiteSpace(format))
                {
                    ReleaseLabelPreview = "(no label will be applied)";
                    return;
                }

                // The resolver receives the format, the sample id "12345" and the current local
                // time, so any date tokens preview with today's values.
                ReleaseLabelPreview = WorkflowSettingsService.ResolveLabelTokens(format, "12345", DateTime.Now);
            });

        // Combine per-tab dirty into overall IsDirty
        var isDirtyObservable = this.WhenAnyValue(
            x => x.IsGeneralTabDirty,
            x => x.IsPathsTabDirty,
            x => x.IsFormattingTabDirty,
            x => x.IsReleaseTabDirty,
            x => x.IsMcpTabDirty,
            (g, p, f, r, m) => g || p || f || r || m)
            .DistinctUntilChanged();

        // The five tab flags are OR-ed, and DistinctUntilChanged passes on only real flips of the
        // combined value, so IsDirty is set only when the overall state changes.
        isDirtyObservable.Subscribe(dirty => { IsDirty = dirty; });

        // Commands
        var canSave = isDirtyObservable.CombineLatest(
            this.WhenAnyValue(x => x.HasValidationError),
            (dirty, hasError) => dirty && !hasError);

        // Save is enabled only while some tab is dirty and no validation error is shown. A clean
        // but invalid state, or a dirty but invalid one, keeps it disabled.
        SaveCommand = ReactiveCommand.CreateFromTask<bool>(async () => await SaveAsync(), canSave);
        // Reset is enabled only while something differs from the snapshot.
        ResetCommand = ReactiveCommand.Create(Reset, isDirtyObservable);
        // Cancel closes without saving and leaves the workspace objects untouched; Close is a
        // base-class member.
        CancelCommand = ReactiveCommand.CreateFromTask(async () => await Close(true));

        AddTemplateCommand = ReactiveCommand.Create(AddTemplate);
        // Each delete command is enabled only while its list has a selected row; the delete
        // methods check for null again before removing.
        var canDeleteTemplate = this.WhenAnyValue(x => x.SelectedTemplateElement)
            .Select(x => x != null);
        DeleteTemplateCommand = ReactiveCommand.Create(DeleteTemplate, canDeleteTemplate);

        AddPathFilterCommand = ReactiveCommand.Create(AddPathFilter);
        var canDeletePathFilter = this.WhenAnyValue(x => x.SelectedPathElement)
            .Select(x => x != null);
        DeletePathFilterCommand = ReactiveCommand.Create(DeletePathFilter, canDeletePathFilter);

        AddSearchReplaceCommand = ReactiveCommand.Create(AddSearchReplace);
        var canDeleteSearchReplace = this.WhenAnyValue(x => x.SelectedSearchReplaceItem)
            .Select(x => x != null);
        DeleteSearchReplaceCommand = ReactiveCommand.Create(DeleteSearchReplace, canDeleteSearchReplace);

        AddMetadataTableCommand = ReactiveCommand.Create(AddMetadataTable);
        var canDeleteMetadataTable = this.WhenAnyValue(x => x.SelectedMetadataTableItem)
            .Select(x => x != null);
        DeleteMetadataTableCommand = ReactiveCommand.Create(DeleteMetadataTable, canDeleteMetadataTable);
    }

    /// <summary>
    /// Two ReactiveUI validation rules cover the regex and the name. The folder-pattern rule exists
    /// only in UpdateValidationState, which is what drives HasValidationError and ValidationError.
    /// </summary>
    private void SetupValidation()
    {
        // An empty or whitespace expression passes; anything else must compile as a .NET regular
        // expression.
        this.ValidationRule(
            vm => vm.BranchNamingRegexp,
            regexp => string.IsNullOrWhiteSpace(regexp) || IsValidRegex(regexp),
            "Branch naming expression is not a valid regular expression.");

        // The name is required only for a new workspace; renaming an existing one to an empty
        // value passes this rule.
        this.ValidationRule(
            vm => vm.WorkspaceName,
            name => !_isNewWorkspace || !string.IsNullOrWhiteSpace(name),
            "Workspace name is required.");

        // Re-validate on relevant field changes
        this.WhenAnyValue(x => x.BranchNamingRegexp, x => x.WorkspaceName,
                x => x.IsReleaseWorkspaceMode, x => x.ReleaseFolderPattern)
            .Subscribe(_ => UpdateValidationState());
    }

    /// <summary>
    /// Checks the rules in a fixed order and stops at the first failure, so only one message is
    /// shown at a time. For example, a new workspace with an empty name and the expression "["
    /// reports the name error; once a name is entered, the regex error appears.
    /// </summary>
    private void UpdateValidationState()
    {
        // The name rule applies only to new workspaces, matching the validation rule registered
        // above.
        if (_isNewWorkspace && string.IsNullOrWhiteSpace(WorkspaceName))
        {
            HasValidationError = true;
            ValidationError = "Workspace name is required.";
            return;
        }

        // The null fallback lets the whitespace and compile checks below run on an empty string
        // instead of null.
        var regexp = BranchNamingRegexp ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(regexp) && !IsValidRegex(regexp))
        {
            HasValidationError = true;
            ValidationError = "Branch naming expression is not a valid regular expression.";
            return;
        }

        // Workspace storage needs a folder pattern; attachment mode accepts a blank one.
        if (IsReleaseWorkspaceMode && string.IsNullOrWhiteSpace(ReleaseFolderPattern))
        {
            HasValidationError = true;
            ValidationError = "Folder pattern is required when using Workspace Location storage.";
            return;
        }

        HasValidationError = false;
        ValidationError = string.Empty;
    }

    /// <summary>
    /// Judges validity by trying to build a Regex. Parse errors surface as ArgumentException, which
    /// is turned into false, while a null pattern never reaches this method because callers skip
    /// blank input.
    /// </summary>
    private static bool IsValidRegex(string pattern)
    {
        try
        {
            // The compiled instance is discarded; only whether construction throws matters.
            _ = new Regex(pattern);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Dirty state inside a row, such as editing a path in place, does not raise CollectionChanged,
    /// so each row's own properties are watched. Handlers subscribe rows added later, and the loops
    /// subscribe rows that already exist. This has to be attached before any later Add so that new
    /// rows are never missed.
    /// </summary>
    private void SetupCollectionTracking()
    {
        // Only NewItems are handled, so every added row gains a subscription. Clear raises a Reset
        // event with no NewItems, and rows re-added by Reset or Load are caught here one by one.
        TemplateElements.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
            {
                foreach (TemplateElementViewModel item in e.NewItems)
                {
                    item.WhenAnyValue(x => x.Path, x => x.IsEnabled)
                        .Subscribe(_ => IsPathsTabDirty = CheckPathsDirty());
                }
            }
        };

        PathElements.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
            {
                foreach (PathElementViewModel item in e.NewItems)
                {
                    item.WhenAnyValue(x => x.Path, x => x.Weight, x => x.IsCloaked)
                        .Subscribe(_ => IsPathsTabDirty = CheckPathsDirty());
                }
            }
        };

        SearchReplaceItems.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
            {
                foreach (SearchReplaceItemViewModel item in e.NewItems)
                {
                    item.WhenAnyValue(x => x.SearchText, x => x.ReplaceText, x => x.IsEnabled)
                        .Subscribe(_ => IsFormattingTabDirty = CheckFormattingDirty());
                }
            }
        };

        // Subscribe to existing items
        foreach (var item in TemplateElements)
        {
            // The first emission of WhenAnyValue recomputes the flag at once, which gives false
            // for unchanged loaded rows.
            item.WhenAnyValue(x => x.Path, x => x.IsEnabled)
                .Subscribe(_ => IsPathsTabDirty = CheckPathsDirty());
        }

        foreach (var item in PathElements)
        {
            item.WhenAnyValue(x => x.Path, x => x.Weight, x => x.IsCloaked)
                .Subscribe(_ => IsPathsTabDirty = CheckPathsDirty());
        }

        foreach (var item in SearchReplaceItems)
        {
            item.WhenAnyValue(x => x.SearchText, x => x.ReplaceText, x => x.IsEnabled)
                .Subscribe(_ => IsFormattingTabDirty = CheckFormattingDirty());
        }

        // Metadata rows trigger only on TableName. An added row also shows up through the
        // membership stream built in the constructor.
        MetadataTableItems.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
            {
                foreach (MetadataTableItemViewModel item in e.NewItems)
                {
                    item.WhenAnyValue(x => x.TableName)
                        .Subscribe(_ => IsMcpTabDirty = CheckMcpDirty());
                }
            }
        };

        // Subscribes to the tables loaded by LoadFromWorkspace, which has already run when this
        // method is called.
        foreach (var item in MetadataTableItems)
        {
            item.WhenAnyValue(x => x.TableName)
                .Subscribe(_ => IsMcpTabDirty = CheckMcpDirty());
        }
    }

    /// <summary>
    /// New template rows start empty and enabled and are selected at once, so the delete command
    /// becomes available for them.
    /// </summary>
    private void AddTemplate()
    {
        var template = new TemplateElementViewModel { Path = string.Empty, IsEnabled = true };
        TemplateElements.Add(template);
        SelectedTemplateElement = template;
    }

    /// <summary>
    /// The selected row is removed; the membership change then re-evaluates the Paths dirty flag.
    /// </summary>
    private void DeleteTemplate()
    {
        if (SelectedTemplateElement != null)
        {
            TemplateElements.Remove(SelectedTemplateElement);
        }
    }

    private void AddPathFilter()
    {
        // New path filters start with an empty path, weight 0 and not cloaked, and are selected at
        // once.
        var filter = new PathElementViewModel { Path = string.Empty, Weight = 0, IsCloaked = false };
        PathElements.Add(filter);
        SelectedPathElement = filter;
    }

    private void DeletePathFilter()
    {
        if (SelectedPathElement != null)
        {
            PathElements.Remove(SelectedPathElement);
        }
    }

    /// <summary>
    /// New search-replace rows start with empty search and replace text and enabled, and are
    /// selected at once.
    /// </summary>
    private void AddSearchReplace()
    {
        var item = new SearchReplaceItemViewModel { SearchText = string.Empty, ReplaceText = string.Empty, IsEnabled = true };
        SearchReplaceItems.Add(item);
        SelectedSearchReplaceItem = item;
    }

    private void DeleteSearchReplace()
    {
        if (SelectedSearchReplaceItem != null)
        {
            SearchReplaceItems.Remove(SelectedSearchReplaceItem);
        }
    }

    /// <summary>
    /// New metadata rows start with an empty table name. SaveAsync drops blank names, but the row
    /// still counts toward dirty state until removed.
    /// </summary>
    private void AddMetadataTable()
    {
        var item = new MetadataTableItemViewModel { TableName = string.Empty };
        MetadataTableItems.Add(item);
        SelectedMetadataTableItem = item;
    }

    private void DeleteMetadataTable()
    {
        if (SelectedMetadataTableItem != null)
        {
            MetadataTableItems.Remove(SelectedMetadataTableItem);
        }
    }

    /// <summary>
    /// If no workspace is current, it returns before TakeSnapshot, so every value and snapshot
    /// keeps its default and no tab reports dirty. Otherwise it copies each setting in and
    /// snapshots at the end, so the loaded state becomes the clean baseline.
    /// </summary>
    private void LoadFromWorkspace()
    {
        // The null-forgiving access relies on the constructor having rejected a null service; the
        // parameterless constructor never calls this method.
        var workspace = _workspaceService!.Current;
        if (workspace == null) return;

        var config = workspace.WorkspaceConfiguration;
        WorkspaceFilePath = workspace.FileName;

        // General
        WorkspaceName = config.Name ?? string.Empty;
        // Null text settings fall back to empty strings so the ordinal comparisons in the dirty
        // checks compare like with like.
        RequireTaskIdOnCommit = config.RequireTaskIdOnCommit;
        UseUnixStyleLineEndings = config.UseUnixStyleLineEndings;
        InverseReversal = config.InverseReversal;
        DeploymentFileBranchAssociation = config.DeploymentFileBranchAssociation;
        BranchNamingRegexp = config.BranchNamingRegexp ?? string.Empty;
        ComponentPath = config.ComponentPath ?? string.Empty;
        ReversalPath = config.ReversalPath ?? string.Empty;
        AuditTableName = config.AuditTableName ?? string.Empty;
        ReversalTableName = config.ReversalTableName ?? string.Empty;
        SummaryTableName = config.SummaryTableName ?? string.Empty;

        // Formatting
        SelectedCaseFormatting = config.FormattingRules?.CaseFormatting ?? CaseFormatting.None;
        // When the configuration has no formatting rules, the single-space option defaults to true
        // and case formatting to None.
        EnforceSingleSpace = config.FormattingRules?.EnforceSingleSpace ?? true;

        // Template elements
        TemplateElements.Clear();
        // Each model is wrapped in a new row view model; the collection handlers from
        // SetupCollectionTracking are not attached yet during the constructor's call, which is why
        // that method also loops over existing rows.
        foreach (var te in config.TemplateElements)
        {
            TemplateElements.Add(new TemplateElementViewModel(te));
        }

        // Path elements
        PathElements.Clear();
        foreach (var pe in config.PathElements)
        {
            PathElements.Add(new PathElementViewModel(pe));
        }

        // Search-replace
        SearchReplaceItems.Clear();
        // Search-replace rows are loaded only when both the formatting rules and their item list
        // exist; otherwise the list stays empty.
        if (config.FormattingRules?.SearchReplaceItems != null)
        {
            foreach (var sr in config.FormattingRules.SearchReplaceItems)
            {
                SearchReplaceItems.Add(new SearchReplaceItemViewModel(sr));
            }
        }

        // Release
        var wf = workspace.JsonModel.Workflow;
        // Any storage value other than "Workspace", compared ignoring case, loads as attachment
        // mode. For example, "workspace" selects workspace mode, while "Attachment" or an unknown
        // value selects attachment mode.
        IsReleaseAttachmentMode = !string.Equals(wf.DeploymentFileStorage, "Workspace", StringComparison.OrdinalIgnoreCase);
        IsReleaseWorkspaceMode = string.Equals(wf.DeploymentFileStorage, "Workspace", StringComparison.OrdinalIgnoreCase);
        // "{WorkItem}" is rewritten to "{TaskId}" in both patterns before the snapshot, so
        // "Rel-{WorkItem}" loads as "Rel-{TaskId}". It is not reported as dirty, but the next save
        // writes the {TaskId} form.
        ReleaseFolderPattern = wf.WorkspaceFolderPattern.Replace("{WorkItem}", "{TaskId}", StringComparison.OrdinalIgnoreCase);
        ReleaseLabelFormat = wf.LabelFormat.Replace("{WorkItem}", "{TaskId}", StringComparison.OrdinalIgnoreCase);
        ReleasePipelineName = wf.PipelineName;
        ReleasePipelineBranch = wf.PipelineBranch;

        // MCP
        MetadataTableItems.Clear();
        var tables = workspace.JsonModel.Settings.MetadataTables;
        // Tables are added only when the list exists and has entries, so a null list loads as an
        // empty collection.
        if (tables is { Count: > 0 })
        {
            foreach (var t in tables)
            {
                MetadataTableItems.Add(new MetadataTableItemViewModel { TableName = t });
            }
        }

        // Taken last, so the baseline includes every loaded value, including the token rewrite
        // above.
        TakeSnapshot();
    }

    /// <summary>
    /// Captures the current values as the clean baseline and clears all dirty flags. Collections
    /// are copied into lists of models and table names, so later edits to rows do not change the
    /// baseline.
    /// </summary>
    private void TakeSnapshot()
    {
        _savedWorkspaceName = WorkspaceName;
        _savedRequireTaskIdOnCommit = RequireTaskIdOnCommit;
        _savedUseUnixStyleLineEndings = UseUnixStyleLineEndings;
        _savedInverseReversal = InverseReversal;
        _savedDeploymentFileBranchAssociation = DeploymentFileBranchAssociation;
        _savedBranchNamingRegexp = BranchNamingRegexp;
        _savedComponentPath = ComponentPath;
        _savedReversalPath = ReversalPath;
        _savedAuditTableName = AuditTableName;
        _savedReversalTableName = ReversalTableName;
        _savedSummaryTableName = SummaryTableName;

        _savedCaseFormatting = SelectedCaseFormatting;
        _savedEnforceSingleSpace = EnforceSingleSpace;

        // ToModel copies each row as it is now; the dirty checks build fresh copies each time to
        // compare against these.
        _savedTemplateElements = TemplateElements.Select(t => t.ToModel()).ToList();
        _savedPathElements = PathElements.Select(p => p.ToModel()).ToList();
        _savedSearchReplaceItems = SearchReplaceItems.Select(s => s.ToModel()).ToList();

        _savedReleaseAttachmentMode = IsReleaseAttachmentMode;
        _savedReleaseFolderPattern = ReleaseFolderPattern;
        _savedReleaseLabelFormat = ReleaseLabelFormat;
        _savedReleasePipelineName = ReleasePipelineName;
        _savedReleasePipelineBranch = ReleasePipelineBranch;

        // Table names are stored in row order and include blank names; SaveAsync filters blanks
        // only from what it persists.
        _savedMetadataTables = MetadataTableItems.Select(m => m.TableName).ToList();

        // Clearing the flags directly gives an immediate clean state even before the pipelines
        // re-evaluate.
        IsDirty = false;
        IsGeneralTabDirty = false;
        IsPathsTabDirty = false;
        IsFormattingTabDirty = false;
        IsReleaseTabDirty = false;
        IsMcpTabDirty = false;
    }

    /// <summary>
    /// Compares the nine General values against the snapshot. Strings use exact ordinal comparison,
    /// so "Audit" versus "audit" counts as a change.
    /// </summary>
    private bool CheckGeneralDirty()
    {
        return !string.Equals(_savedWorkspaceName, WorkspaceName, StringComparison.Ordinal) ||
               _savedRequireTaskIdOnCommit != RequireTaskIdOnCommit ||
               _savedUseUnixStyleLineEndings != UseUnixStyleLineEndings ||
               _savedInverseReversal != InverseReversal ||
               _savedDeploymentFileBranchAssociation != DeploymentFileBranchAssociation ||
               !string.Equals(_savedBranchNamingRegexp, BranchNamingRegexp, StringComparison.Ordinal) ||
               !string.Equals(_savedAuditTableName, AuditTableName, StringComparison.Ordinal) ||
               !string.Equals(_savedReversalTableName, ReversalTableName, StringComparison.Ordinal) ||
               !string.Equals(_savedSummaryTableName, SummaryTableName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Scalars are checked first, then both collections. Each collection comparison builds model
    /// copies of the current rows, so the cost grows with the row count on every change.
    /// </summary>
    private bool CheckPathsDirty()
    {
        if (!string.Equals(_savedComponentPath, ComponentPath, StringComparison.Ordinal)) return true;
        if (!string.Equals(_savedReversalPath, ReversalPath, StringComparison.Ordinal)) return true;

        // Template rows match on path and enabled state, position by position; swapping two rows
        // makes the tab dirty even with the same contents.
        if (!CollectionEquals(_savedTemplateElements, TemplateElements.Select(t => t.ToModel()).ToList(),
            (a, b) => a.Path == b.Path && a.IsEnabled == b.IsEnabled)) return true;
        // Weights are compared with a 0.001 tolerance, so 1.0 and 1.0005 count as equal while 1.0
        // and 1.002 do not.
        if (!CollectionEquals(_savedPathElements, PathElements.Select(p => p.ToModel()).ToList(),
            (a, b) => a.Path == b.Path && Math.Abs(a.Weight - b.Weight) < 0.001 && a.IsCloaked == b.IsCloaked)) return true;

        return false;
    }

    /// <summary>
    /// Case formatting and the single-space flag are checked before the row-by-row search-replace
    /// comparison.
    /// </summary>
    private bool CheckFormattingDirty()
    {
        if (_savedCaseFormatting != SelectedCaseFormatting) return true;
        if (_savedEnforceSingleSpace != EnforceSingleSpace) return true;

        // Rows must match in search text, replace text and enabled state at the same positions; a
        // reorder counts as a change.
        if (!CollectionEquals(_savedSearchReplaceItems, SearchReplaceItems.Select(s => s.ToModel()).ToList(),
            (a, b) => a.SearchText == b.SearchText && a.ReplaceText == b.ReplaceText && a.IsEnabled == b.IsEnabled)) return true;

        return false;
    }

    /// <summary>
    /// Compares the attachment flag and four strings with ordinal comparison; workspace mode is not
    /// compared on its own.
    /// </summary>
    private bool CheckReleaseDirty()
    {
        if (_savedReleaseAttachmentMode != IsReleaseAttachmentMode) return true;
        if (!string.Equals(_savedReleaseFolderPattern, ReleaseFolderPattern, StringComparison.Ordinal)) return true;
        if (!string.Equals(_savedReleaseLabelFormat, ReleaseLabelFormat, StringComparison.Ordinal)) return true;
        if (!string.Equals(_savedReleasePipelineName, ReleasePipelineName, StringComparison.Ordinal)) return true;
        if (!string.Equals(_savedReleasePipelineBranch, ReleasePipelineBranch, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Names are compared in order and exactly, so adding and then deleting a blank row returns the
    /// tab to clean.
    /// </summary>
    private bool CheckMcpDirty()
    {
        var current = MetadataTableItems.Select(m => m.TableName).ToList();
        return !CollectionEquals(_savedMetadataTables, current, (a, b) => string.Equals(a, b, StringComparison.Ordinal));
    }

    /// <summary>
    /// Order-sensitive equality: lists of different length differ at once, and otherwise each index
    /// pair must satisfy the comparer. Two empty lists are equal.
    /// </summary>
    private static bool CollectionEquals<T>(List<T> saved, List<T> current, Func<T, T, bool> comparer)
    {
        if (saved.Count != current.Count) return false;
        for (var i = 0; i < saved.Count; i++)
        {
            if (!comparer(saved[i], current[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Writes the configuration and calls Save, then writes the workflow and metadata values into
    /// the JSON model and calls SaveJson. If the first save throws, the JSON values are not
    /// applied. Any exception is logged and shown as an error notification, the method returns
    /// false, and the dialog stays open with its dirty state intact.
    /// </summary>
    public override async Task<bool> SaveAsync()
    {
        try
        {
            // Without a current workspace there is nothing to save, and false is returned without
            // a notification.
            var workspace = _workspaceService!.Current;
            if (workspace == null) return false;

            // The view-model values are written straight onto the live configuration object before
            // saving.
            var config = workspace.WorkspaceConfiguration;

            // Apply General changes
            config.Name = WorkspaceName;
            config.RequireTaskIdOnCommit = RequireTaskIdOnCommit;
            config.UseUnixStyleLineEndings = UseUnixStyleLineEndings;
            config.InverseReversal = InverseReversal;
            config.DeploymentFileBranchAssociation = DeploymentFileBranchAssociation;
            config.BranchNamingRegexp = BranchNamingRegexp;
            config.ComponentPath = ComponentPath;
            config.ReversalPath = ReversalPath;
            config.AuditTableName = AuditTableName;
            config.ReversalTableName = ReversalTableName;
            config.SummaryTableName = SummaryTableName;

            // Apply Formatting changes
            config.FormattingRules ??= new();
            // FormattingRules was created just above when absent, so these writes and the
            // search-replace assignment below always have an object to write to.
            config.FormattingRules.CaseFormatting = SelectedCaseFormatting;
            config.FormattingRules.EnforceSingleSpace = EnforceSingleSpace;

            // Apply Template elements
            config.TemplateElements = TemplateElements.Select(t => t.ToModel()).ToList();

            // Apply Path elements
            config.PathElements = PathElements.Select(p => p.ToModel()).ToList();

            // Apply Search-replace
            config.FormattingRules.SearchReplaceItems = SearchReplaceItems.Select(s => s.ToModel()).ToList();

            // Save configuration
            workspace.Save();

            // Apply Release changes (JsonModel, then persist via SaveJson)
            workspace.JsonModel.Workflow.DeploymentFileStorage = IsReleaseWorkspaceMode ? "Workspace" : "Attachment";
            // Attachment mode stores an empty folder pattern, while the view model keeps the typed
            // pattern for the snapshot. Storage is "Workspace" only when workspace mode is set, so
            // with both flags false it is stored as "Attachment".
            workspace.JsonModel.Workflow.WorkspaceFolderPattern = IsReleaseAttachmentMode ? string.Empty : ReleaseFolderPattern;
            workspace.JsonModel.Workflow.LabelFormat = ReleaseLabelFormat;
            workspace.JsonModel.Workflow.PipelineName = ReleasePipelineName;
            workspace.JsonModel.Workflow.PipelineBranch = ReleasePipelineBranch;

            // Apply MCP metadata tables
            workspace.JsonModel.Settings.MetadataTables = MetadataTableItems
                .Select(m => m.TableName)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToList();

            // Blank table names were filtered out above, but only in the persisted list; the rows
            // on screen keep them.
            workspace.SaveJson();

            // Re-snapshotting after both saves makes the saved values the new clean baseline
            // before the dialog closes.
            TakeSnapshot();

            _logger.LogInformation("Workspace settings saved to {FilePath}", workspace.FileName);
            // Close runs only after a successful save; the failure path below returns without
            // closing.
            await Close(true);
            return true;
        }
        catch (Exception ex)
        {
            // The exception message is passed into the notification text so the user sees the
            // cause.
            _logger.LogError(ex, "Failed to save workspace settings");
            await _notificationService!.ShowErrorNotification($"Failed to save workspace settings: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Restores every property and collection from the snapshot. Collections are rebuilt with new
    /// row view models, so the CollectionChanged handlers subscribe to each one again and the
    /// pipelines recompute the dirty flags back to false.
    /// </summary>
    private void Reset()
    {
        WorkspaceName = _savedWorkspaceName;
        RequireTaskIdOnCommit = _savedRequireTaskIdOnCommit;
        UseUnixStyleLineEndings = _savedUseUnixStyleLineEndings;
        InverseReversal = _savedInverseReversal;
        DeploymentFileBranchAssociation = _savedDeploymentFileBranchAssociation;
        BranchNamingRegexp = _savedBranchNamingRegexp;
        ComponentPath = _savedComponentPath;
        ReversalPath = _savedReversalPath;
        AuditTableName = _savedAuditTableName;
        ReversalTableName = _savedReversalTableName;
        SummaryTableName = _savedSummaryTableName;

        SelectedCaseFormatting = _savedCaseFormatting;
        EnforceSingleSpace = _savedEnforceSingleSpace;

        // New rows are built from the snapshot models, so edits to rows that were removed do not
        // carry over.
        TemplateElements.Clear();
        foreach (var t in _savedTemplateElements)
            TemplateElements.Add(new TemplateElementViewModel(t));

        PathElements.Clear();
        foreach (var p in _savedPathElements)
            PathElements.Add(new PathElementViewModel(p));

        SearchReplaceItems.Clear();
        foreach (var s in _savedSearchReplaceItems)
            SearchReplaceItems.Add(new SearchReplaceItemViewModel(s));

        // Release
        IsReleaseAttachmentMode = _savedReleaseAttachmentMode;
        // Workspace mode is derived as the opposite of the saved attachment flag, so after Reset
        // exactly one of the two modes is selected.
        IsReleaseWorkspaceMode = !_savedReleaseAttachmentMode;
        ReleaseFolderPattern = _savedReleaseFolderPattern;
        ReleaseLabelFormat = _savedReleaseLabelFormat;
        ReleasePipelineName = _savedReleasePipelineName;
        ReleasePipelineBranch = _savedReleasePipelineBranch;

        // MCP
        MetadataTableItems.Clear();
        // Empty table names kept in the snapshot come back as empty rows.
        foreach (var t in _savedMetadataTables)
            MetadataTableItems.Add(new MetadataTableItemViewModel { TableName = t });
    }

    /// <summary>
    /// Disposes the eleven commands when disposing is true; the null-conditional calls tolerate any
    /// command that is not set. The base class then completes its own disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            SaveCommand?.Dispose();
            ResetCommand?.Dispose();
            CancelCommand?.Dispose();
            AddTemplateCommand?.Dispose();
            DeleteTemplateCommand?.Dispose();
            AddPathFilterCommand?.Dispose();
            DeletePathFilterCommand?.Dispose();
            AddSearchReplaceCommand?.Dispose();
            DeleteSearchReplaceCommand?.Dispose();
            AddMetadataTableCommand?.Dispose();
            DeleteMetadataTableCommand?.Dispose();
        }

        base.Dispose(disposing);
    }
}
