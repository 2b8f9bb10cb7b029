/*
 * Runs a four-step clone wizard (identity, dependencies, generate, review) for one SQL component
 * inside a tab. The caller must call SetSource before Initialize, which builds the four sub view
 * models, runs draft housekeeping and then, without waiting, offers to resume a saved draft.
 * Forward navigation validates the current step and may ask for overwrite confirmation through an
 * in-view overlay that a TaskCompletionSource completes. TransitionToAsync then loads the next
 * step's data and saves a draft. A resumed draft's identity is applied at once, but its dependency
 * selections wait in _pendingDraftToApply until the dependencies step has loaded its entries.
 */
using Avalonia.Threading;
using EldeTia.Client.Contracts.Interfaces;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace EldeTia.Client.ViewModels;

public class CloneWorkflowViewModel : TabControlViewModelBase
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The declared order matches AllSteps, whose array index drives back and forward navigation.
    /// </summary>
    public enum WizardStep
    {
        Identity,
        Dependencies,
        Generate,
        Review
    }

    /// <summary>
    /// GoBack and GoForwardAsync move by index in this array: from Dependencies (index 1), back
    /// gives Identity (0) and forward gives Generate (2). A new step needs an entry here and a case
    /// in TransitionToAsync.
    /// </summary>
    private static readonly WizardStep[] AllSteps =
    [
        WizardStep.Identity,
        WizardStep.Dependencies,
        WizardStep.Generate,
        WizardStep.Review
    ];

    private readonly IComponentDependencyService _dependencyService;
    private readonly ILiteDbService _liteDbService;
    private readonly IDatabaseService _databaseService;
    private readonly IWorkspaceService _workspaceService;
    private readonly ITemplateService _templateService;
    private readonly IScriptService _scriptService;
    private readonly IScriptExecutionService _scriptExecutionService;
    private readonly IVisualizerService _visualizerService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IComponentQueryService _componentQueryService;
    private readonly IBasketService _basketService;
    private readonly IComponentComparisonService _comparisonService;
    /// <summary>
    /// Created in the constructor and handed to both the generate and review steps, so both work
    /// with the same instance.
    /// </summary>
    private readonly CloneGenerationService _generationService;
    private readonly IComponentExtractionService _extractionService;
    private readonly IEnumerable<IHashDiscoveryService> _hashDiscoveryServices;
    private readonly ICloneDraftService _cloneDraftService;
    private readonly IPreferencesService _preferencesService;
    private readonly IWorkspaceUserSettingsService? _workspaceUserSettingsService;
    /// <summary>
    /// Holds a resumed draft until the dependencies step has loaded entries to apply it to, and is
    /// then cleared. While it still carries dependencies, SaveDraftFromState saves those instead of
    /// the live selection.
    /// </summary>
    private CloneDraft? _pendingDraftToApply;
    /// <summary>
    /// While true, SaveDraftFromState returns without saving, so a draft's own values are not
    /// written back while they are being applied.
    /// </summary>
    private bool _isApplyingDraft;

    private WizardStep _currentStep;
    private SqlComponent? _source;
    private CloneIdentitySubViewModel? _identityStep;
    private CloneDependenciesSubViewModel? _dependenciesStep;
    private CloneGenerateSubViewModel? _generateStep;
    private CloneReviewSubViewModel? _reviewStep;

    public WizardStep CurrentStep
    {
        get => _currentStep;
        set
        {
            // CanGoBack and CanGoForward are computed from the step, so their change notifications
            // have to be raised by hand here.
            this.RaiseAndSetIfChanged(ref _currentStep, value);
            this.RaisePropertyChanged(nameof(CanGoBack));
            this.RaisePropertyChanged(nameof(CanGoForward));
        }
    }

    public bool CanGoBack => CurrentStep != WizardStep.Identity;

    public bool CanGoForward => CurrentStep != WizardStep.Review;

    public SqlComponent? Source
    {
        get => _source;
        private set => this.RaiseAndSetIfChanged(ref _source, value);
    }

    /// <summary>
    /// With no source this yields "/", because concatenating null strings adds nothing.
    /// </summary>
    public string SourceLabel => Source?.Category + "/" + Source?.Name;

    public CloneIdentitySubViewModel? IdentityStep
    {
        get => _identityStep;
        private set => this.RaiseAndSetIfChanged(ref _identityStep, value);
    }

    public CloneDependenciesSubViewModel? DependenciesStep
    {
        get => _dependenciesStep;
        private set => this.RaiseAndSetIfChanged(ref _dependenciesStep, value);
    }

    internal CloneGenerateSubViewModel? GenerateStep
    {
        get => _generateStep;
        private set => this.RaiseAndSetIfChanged(ref _generateStep, value);
    }

    internal CloneReviewSubViewModel? ReviewStep
    {
        get => _reviewStep;
        private set => this.RaiseAndSetIfChanged(ref _reviewStep, value);
    }

    public ReactiveCommand<Unit, Unit> GoBackCommand { get; }
    public ReactiveCommand<Unit, Unit> GoForwardCommand { get; }

    /// <summary>
    /// Every service except the workspace user settings service is required, and a null one throws
    /// ArgumentNullException.
    /// </summary>
    public CloneWorkflowViewModel(
        IComponentDependencyService dependencyService,
        ILiteDbService liteDbService,
        IDatabaseService databaseService,
        IWorkspaceService workspaceService,
        ITemplateService templateService,
        IScriptService scriptService,
        IScriptExecutionService scriptExecutionService,
        IVisualizerService visualizerService,
        IEventAggregatorService eventAggregatorService,
        IComponentExtractionService extractionService,
        IComponentQueryService componentQueryService,
        IBasketService basketService,
        IComponentComparisonService comparisonService,
        IEnumerable<IHashDiscoveryService> hashDiscoveryServices,
        ICloneDraftService cloneDraftService,
        IPreferencesService preferencesService,
        IWorkspaceUserSettingsService? workspaceUserSettingsService = null)
    {
        ArgumentNullException.ThrowIfNull(dependencyService);
        ArgumentNullException.ThrowIfNull(liteDbService);
        ArgumentNullException.ThrowIfNull(databaseService);
        ArgumentNullException.ThrowIfNull(workspaceService);
        ArgumentNullException.ThrowIfNull(templateService);
        ArgumentNullException.ThrowIfNull(scriptService);
        ArgumentNullException.ThrowIfNull(scriptExecutionService);
        ArgumentNullException.ThrowIfNull(visualizerService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(extractionService);
        ArgumentNullException.ThrowIfNull(componentQueryService);
        ArgumentNullException.ThrowIfNull(basketService);
        ArgumentNullException.ThrowIfNull(comparisonService);
        ArgumentNullException.ThrowIfNull(hashDiscoveryServices);
        ArgumentNullException.ThrowIfNull(cloneDraftService);
        ArgumentNullException.ThrowIfNull(preferencesService);

        _dependencyService = dependencyService;
        _liteDbService = liteDbService;
        _databaseService = databaseService;
        _workspaceService = workspaceService;
        _templateService = templateService;
        _scriptService = scriptService;
        _scriptExecutionService = scriptExecutionService;
        _visualizerService = visualizerService;
        _eventAggregatorService = eventAggregatorService;
        _extractionService = extractionService;
        _componentQueryService = componentQueryService;
        _basketService = basketService;
        _comparisonService = comparisonService;
        _hashDiscoveryServices = hashDiscoveryServices;
        _cloneDraftService = cloneDraftService;
        _preferencesService = preferencesService;
        _workspaceUserSettingsService = workspaceUserSettingsService;
        _generationService = new CloneGenerationService(templateService, scriptService, liteDbService, extractionService, hashDiscoveryServices);

        TabIconKey = "ContentDuplicate";
        Title = "Clone Wizard";

        // These observables disable the commands on the first and last steps. A ReactiveCommand is
        // also unavailable while it runs, so a second forward click cannot start during an async
        // step.
        var canGoBack = this.WhenAnyValue(x => x.CurrentStep).Select(s => s != WizardStep.Identity);
        var canGoForward = this.WhenAnyValue(x => x.CurrentStep).Select(s => s != WizardStep.Review);

        GoBackCommand = ReactiveCommand.Create(GoBack, canGoBack);
        GoForwardCommand = ReactiveCommand.CreateFromTask(GoForwardAsync, canGoForward);

        // The confirm commands are assigned here, and their properties hold null! until this call.
        InitializeConfirmCommands();
    }

    /// <summary>
    /// Must run before Initialize. SourceLabel is computed, so its change is raised explicitly.
    /// </summary>
    public void SetSource(SqlComponent source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Source = source;
        Title = $"Clone Wizard - {source.Category}/{source.Name}";
        this.RaisePropertyChanged(nameof(SourceLabel));
    }

    public override async Task Initialize()
    {
        if (Source is null)
        {
            throw new InvalidOperationException("CloneWorkflowViewModel.SetSource must be called before Initialize.");
        }

        // The session can be null when no database is connected; it is passed on as it is.
        var sourceTemplate = CloneIdentityResolver.ResolveTemplate(_templateService, Source);
        var sourceSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;

        var initialEditableFields = await BuildInitialEditableFieldsAsync(sourceTemplate, sourceSession);

        IdentityStep = new CloneIdentitySubViewModel(
            Source,
            sourceTemplate,
            sourceSession,
            initialEditableFields);

        // The delegate lets the dependencies step extract editable fields for each dependency with
        // the same extractor used for the source.
        DependenciesStep = new CloneDependenciesSubViewModel(
            _dependencyService,
            _liteDbService,
            _templateService,
            _componentQueryService,
            (depSource, depTemplate, depSession, ct) =>
                CloneEditableFieldsExtractor.ExtractAsync(_scriptService, depSource, depTemplate, depSession, ct));

        GenerateStep = new CloneGenerateSubViewModel(
            _generationService,
            _workspaceService,
            _eventAggregatorService);

        // Publishing CloseTabEvent with this tab as its argument is how either step closes the
        // wizard.
        GenerateStep.CloseRequested += (_, _) =>
            _eventAggregatorService.PublishOnCurrentThread(new CloseTabEvent(this));

        ReviewStep = new CloneReviewSubViewModel(
            _generationService,
            _scriptExecutionService,
            _workspaceService,
            _databaseService,
            _visualizerService,
            _eventAggregatorService,
            _basketService,
            _comparisonService,
            _workspaceUserSettingsService);

        ReviewStep.CloseRequested += (_, _) =>
            _eventAggregatorService.PublishOnCurrentThread(new CloseTabEvent(this));

        // Housekeeping failures are only logged, so a broken draft store never stops the wizard
        // from opening.
        try
        {
            _cloneDraftService.RunHousekeeping(_preferencesService.Preferences.CloneDrafts.RetentionDays);
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Clone draft housekeeping failed");
        }

        CurrentStep = WizardStep.Identity;
        await base.Initialize();

        // Deliberately not awaited, so Initialize finishes before the user answers. The wrapper
        // logs any exception, because nothing observes this task.
        _ = PromptResumeDraftIfPresentAsync();
    }

    private async Task<IReadOnlyList<EditableField>> BuildInitialEditableFieldsAsync(
        IEldeTiaTemplate template,
        IDatabaseSession? sourceSession)
    {
        // Returns an empty list when there is no source.
        if (Source is null)
        {
            return Array.Empty<EditableField>();
        }

        return await CloneEditableFieldsExtractor.ExtractAsync(
            _scriptService, Source, template, sourceSession);
    }

    private async Task PromptResumeDraftIfPresentAsync()
    {
        try
        {
            await PromptResumeDraftIfPresentCoreAsync();
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Resume-draft prompt failed for {Cat}/{Name}", Source?.Category, Source?.Name);
        }
    }

    private async Task PromptResumeDraftIfPresentCoreAsync()
    {
        // Source is non-null here, because only Initialize starts this prompt and it throws
        // earlier without a source.
        var draft = _cloneDraftService.TryLoad(Source!);
        if (draft is null)
        {
            return;
        }

        // "g" gives the local short date and short time of the last save.
        var savedAt = draft.UpdatedUtc.ToLocalTime().ToString("g");
        var resume = await ShowConfirmAsync(
            title: "Resume previous clone?",
            message: $"You have an in-progress clone of '{Source!.Category}/{Source.Name}' from {savedAt}. " +
                     "Choose Resume to continue with your previous edits, or Discard to start over.",
            confirmButtonText: "Resume",
            cancelButtonText: "Discard",
            warningText: "Discard replaces the saved draft with a fresh clone session.",
            fileList: null);

        // Discard deletes the stored draft; the next successful forward transition saves a new
        // one.
        if (!resume)
        {
            _cloneDraftService.Delete(Source!);
            return;
        }

        // The identity step exists and is already shown, so its part of the draft is applied now.
        // Dependency selections are deferred because their entries load only on the dependencies
        // step.
        _isApplyingDraft = true;
        try
        {
            IdentityStep?.ApplyDraft(draft.Identity);
        }
        finally
        {
            _isApplyingDraft = false;
        }

        _pendingDraftToApply = draft;
    }

    private void GoBack()
    {
        if (CurrentStep == WizardStep.Identity)
        {
            return;
        }

        // Example: from Review (index 3) this moves to Generate (2). Going back does not call
        // TransitionToAsync, so nothing reloads and no draft is saved.
        var currentIndex = Array.IndexOf(AllSteps, CurrentStep);
        CurrentStep = AllSteps[currentIndex - 1];
        Log.LogInformation("Clone wizard navigated back to {Step}", CurrentStep);
    }

    /// <summary>
    /// Each failing check below returns with CurrentStep unchanged; only a step that passes reaches
    /// TransitionToAsync.
    /// </summary>
    private async Task GoForwardAsync()
    {
        if (CurrentStep == WizardStep.Review)
        {
            return;
        }

        if (CurrentStep == WizardStep.Identity && IdentityStep is not null)
        {
            if (!IdentityStep.IsValid)
            {
                // A name that clashes with the source gets a message about the pattern or the file
                // path, depending on IsPatternDriven; otherwise the name is taken to be empty.
                var validationMsg = IdentityStep.NameMatchesSource
                    ? IdentityStep.IsPatternDriven
                        ? "The clone resolves to the same file path as the source. Edit at least one variable that contributes to the template's name pattern."
                        : "The new name must produce a different file path than the source's."
                    : "Please enter a name for the clone.";

                await ShowMessageAsync("Clone", validationMsg);
                return;
            }

            // The lookup uses the trimmed category and the file name as it is. A hit only prompts;
            // it does not block.
            var existingParent = _liteDbService.GetComponent(
                IdentityStep.NewCategory.Trim(), IdentityStep.NewFileName);

            if (existingParent is not null)
            {
                var goOn = await ConfirmOverwriteAsync(
                    $"A component already exists at {IdentityStep.NewCategory.Trim()}/{IdentityStep.NewFileName}.");
                if (!goOn)
                {
                    return;
                }
            }
        }

        if (CurrentStep == WizardStep.Dependencies && DependenciesStep is not null)
        {
            if (!DependenciesStep.AllSelectedAreValid)
            {
                await ShowMessageAsync(
                    "Clone",
                    "One or more selected dependencies resolve to the same file path as their source. " +
                    "Each cloned dependency must have a name that produces a different file path.");
                return;
            }

            // Each selected entry is looked up in LiteDB, and only targets that already exist are
            // collected as category/file paths.
            var existingPaths = DependenciesStep.SelectedEntries
                .Select(e => new { Entry = e, Existing = _liteDbService.GetComponent(e.NewCategory.Trim(), e.NewFileName) })
                .Where(x => x.Existing is not null)
                .Select(x => $"{x.Entry.NewCategory.Trim()}/{x.Entry.NewFileName}")
                .ToList();

            if (existingPaths.Count > 0)
            {
                // One hit reads "dependency ... component"; two or more read "dependencies ...
                // components".
                var goOn = await ConfirmOverwriteAsync(
                    $"The following cloned dependenc{(existingPaths.Count == 1 ? "y" : "ies")} " +
                    $"would overwrite existing component{(existingPaths.Count == 1 ? "" : "s")}:",
                    fileList: existingPaths);
                if (!goOn)
                {
                    return;
                }
            }
        }

        // HasGenerated gates leaving Generate, because StartAsync below is not awaited and may
        // still be running or may have failed.
        if (CurrentStep == WizardStep.Generate && GenerateStep is not null &&
            !GenerateStep.HasGenerated)
        {
            await ShowMessageAsync(
                "Clone",
                "File generation hasn't finished successfully yet. Wait for the run to complete, or retry if it failed.");
            return;
        }

        // Index + 1 stays in range, because Review returned at the top.
        var currentIndex = Array.IndexOf(AllSteps, CurrentStep);
        var nextStep = AllSteps[currentIndex + 1];
        await TransitionToAsync(nextStep);
    }

    /// <summary>
    /// The step changes before any loading, so if loading fails or returns early the wizard still
    /// shows the target step.
    /// </summary>
    private async Task TransitionToAsync(WizardStep target)
    {
        CurrentStep = target;
        Log.LogInformation("Clone wizard transitioned to {Step}", target);

        var ct = BeginBusyOperation($"Loading {target}...");
        try
        {
            switch (target)
            {
                case WizardStep.Dependencies:
                    // HasLoaded prevents a reload that would discard the user's selections when
                    // they go back and then forward again.
                    if (DependenciesStep is not null && !DependenciesStep.HasLoaded)
                    {
                        var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
                        if (session is null)
                        {
                            await ShowMessageAsync(
                                "Clone",
                                "No active database connection. The wizard will continue without dependency analysis.");
                            // With no session the entry list is emptied and NotifySelectionChanged
                            // is called, so selection-dependent state refreshes and the wizard can
                            // go on without dependencies.
                            DependenciesStep.Entries.Clear();
                            DependenciesStep.NotifySelectionChanged();
                        }
                        else
                        {
                            await DependenciesStep.LoadAsync(Source!, session, ct);
                        }

                        // The draft is applied only when it has dependencies and entries exist to
                        // match them. Otherwise the pending draft stays, for example when the
                        // entries are empty because no session was connected.
                        if (_pendingDraftToApply is { Dependencies: var deps } && deps is { Count: > 0 } &&
                            DependenciesStep.Entries.Count > 0)
                        {
                            _isApplyingDraft = true;
                            try
                            {
                                DependenciesStep.ApplyDraft(deps);
                            }
                            finally
                            {
                                _isApplyingDraft = false;
                            }

                            // Cleared so that later saves take the live dependency snapshot.
                            _pendingDraftToApply = null;
                        }
                    }
                    break;

                case WizardStep.Generate:
                    if (GenerateStep is not null && IdentityStep is not null && DependenciesStep is not null)
                    {
                        var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
                        if (session is null)
                        {
                            await ShowMessageAsync(
                                "Clone",
                                "No active database connection. Re-connect and re-open the wizard.");
                            // This return skips the draft save, but finally still ends the busy
                            // state, and the step stays on Generate.
                            return;
                        }

                        // Specs are rebuilt each time Generate is entered, so edits made after
                        // going back are picked up.
                        var specs = BuildSpecs();
                        GenerateStep.SetContext(specs, session);
                        // Not awaited: generation continues after the busy indicator ends, and
                        // forward navigation waits on HasGenerated.
                        GenerateStep.StartAsync();
                    }
                    break;

                case WizardStep.Review:
                    if (ReviewStep is not null && GenerateStep is not null)
                    {
                        ReviewStep.SetContext(GenerateStep.Generated);
                    }
                    break;
            }

            // Reached only after the switch completes without an exception or an early return; it
            // records the target step in the draft.
            SaveDraftFromState(target);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to transition to {Step}", target);
        }
        finally
        {
            // Paired with BeginBusyOperation above, so the busy state also ends on cancellation,
            // error or early return.
            EndBusyOperation();
        }
    }

    private void SaveDraftFromState(WizardStep reachedStep)
    {
        if (_isApplyingDraft)
        {
            return;
        }

        // A draft needs a source and an identity step; without them nothing is saved.
        if (Source is null || IdentityStep is null)
        {
            return;
        }

        try
        {
            var draft = new CloneDraft
            {
                SourceCategory = Source.Category,
                SourceName = Source.Name,
                CurrentStep = reachedStep.ToString(),
                Identity = IdentityStep.BuildSnapshot(),
                Dependencies = _pendingDraftToApply?.Dependencies is { Count: > 0 } pendingDeps
                    ? pendingDeps
                    : DependenciesStep?.BuildSnapshot() ?? new()
            };

            // Save failures are logged only, and navigation continues.
            _cloneDraftService.Save(draft);
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to save clone draft for {Cat}/{Name}", Source.Category, Source.Name);
        }
    }

    /// <summary>
    /// Dependency specs come first and the parent spec is last. Callers must make sure both sub
    /// view models exist.
    /// </summary>
    private List<CloneSpec> BuildSpecs()
    {
        var result = new List<CloneSpec>();

        foreach (var entry in DependenciesStep!.SelectedEntries)
        {
            // Names and categories are trimmed, and each file name is the formatted trimmed name
            // plus ".sql".
            var name = entry.NewName.Trim();
            var category = entry.NewCategory.Trim();

            result.Add(new CloneSpec(
                Source: entry.Source,
                NewCategory: category,
                NewName: name,
                NewFileName: FileNameFormatter.Instance.Format(name) + ".sql",
                NewVariables: entry.BuildNewVariables(),
                ColumnRenames: entry.BuildColumnRenames(),
                FieldOverrides: entry.BuildFieldOverrides()));
        }

        var identity = IdentityStep!;
        var parentName = identity.NewName.Trim();
        var parentCategory = identity.NewCategory.Trim();

        result.Add(new CloneSpec(
            Source: identity.Source,
            NewCategory: parentCategory,
            NewName: parentName,
            NewFileName: FileNameFormatter.Instance.Format(parentName) + ".sql",
            NewVariables: identity.BuildNewVariables(),
            ColumnRenames: identity.BuildColumnRenames(),
            FieldOverrides: identity.BuildFieldOverrides()));

        return result;
    }

    private static async Task ShowMessageAsync(string title, string message)
    {
        // Shows a modal info box owned by the main window and completes when it closes.
        var box = MessageBoxHelper.GetInfoMessageBox(title, message);
        await box.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
    }

    /// <summary>
    /// Uses the in-view overlay with fixed overwrite wording; the file list is optional and hidden
    /// when empty.
    /// </summary>
    private Task<bool> ConfirmOverwriteAsync(string message, IReadOnlyList<string>? fileList = null)
    {
        return ShowConfirmAsync(
            title: "Overwrite Existing Component?",
            message: message,
            confirmButtonText: "Overwrite",
            cancelButtonText: "Cancel",
            warningText: "The existing component's file and metadata will be replaced.",
            fileList: fileList);
    }

    /// <summary>
    /// Backing state for the confirmation overlay that the view binds to. HasConfirm shows or hides
    /// it.
    /// </summary>
    private bool _hasConfirm;
    private string _confirmTitle = string.Empty;
    private string _confirmMessage = string.Empty;
    private string _confirmButtonText = "Confirm";
    private string _cancelConfirmButtonText = "Cancel";
    private string _confirmWarningText = string.Empty;
    private IReadOnlyList<string> _confirmFileList = Array.Empty<string>();
    /// <summary>
    /// The single pending confirmation. Its task completes true for confirm and false for cancel,
    /// or false when a newer confirmation replaces it.
    /// </summary>
    private TaskCompletionSource<bool>? _confirmTcs;

    public bool HasConfirm
    {
        get => _hasConfirm;
        private set => this.RaiseAndSetIfChanged(ref _hasConfirm, value);
    }

    public string ConfirmTitle
    {
        get => _confirmTitle;
        private set => this.RaiseAndSetIfChanged(ref _confirmTitle, value);
    }

    public string ConfirmMessage
    {
        get => _confirmMessage;
        private set => this.RaiseAndSetIfChanged(ref _confirmMessage, value);
    }

    public string ConfirmButtonText
    {
        get => _confirmButtonText;
        private set => this.RaiseAndSetIfChanged(ref _confirmButtonText, value);
    }

    public string CancelConfirmButtonText
    {
        get => _cancelConfirmButtonText;
        private set => this.RaiseAndSetIfChanged(ref _cancelConfirmButtonText, value);
    }

    public string ConfirmWarningText
    {
        get => _confirmWarningText;
        private set => this.RaiseAndSetIfChanged(ref _confirmWarningText, value);
    }

    public IReadOnlyList<string> ConfirmFileList
    {
        get => _confirmFileList;
        private set
        {
            this.RaiseAndSetIfChanged(ref _confirmFileList, value);
            // HasConfirmFileList depends on the list, so its change is raised along with it.
            this.RaisePropertyChanged(nameof(HasConfirmFileList));
        }
    }

    public bool HasConfirmFileList => ConfirmFileList.Count > 0;

    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> CancelConfirmCommand { get; private set; } = null!;

    private void InitializeConfirmCommands()
    {
        ConfirmCommand = ReactiveCommand.Create(() => CompleteConfirm(true));
        CancelConfirmCommand = ReactiveCommand.Create(() => CompleteConfirm(false));
    }

    /// <summary>
    /// Hides the overlay and clears the field before completing, so a repeated click finds no
    /// pending request and does nothing.
    /// </summary>
    private void CompleteConfirm(bool result)
    {
        HasConfirm = false;

        var tcs = _confirmTcs;
        _confirmTcs = null;
        tcs?.TrySetResult(result);
    }

    private Task<bool> ShowConfirmAsync(
        string title,
        string message,
        string confirmButtonText,
        string warningText,
        IReadOnlyList<string>? fileList,
        string cancelButtonText = "Cancel")
    {
        // Any earlier confirmation still waiting is resolved as cancelled before the overlay is
        // reused.
        _confirmTcs?.TrySetResult(false);

        ConfirmTitle = title;
        ConfirmMessage = message;
        ConfirmButtonText = confirmButtonText;
        CancelConfirmButtonText = cancelButtonText;
        ConfirmWarningText = warningText;
        ConfirmFileList = fileList ?? Array.Empty<string>();

        // RunContinuationsAsynchronously keeps the awaiting wizard code from running inline inside
        // the command's TrySetResult call.
        _confirmTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        HasConfirm = true;

        return _confirmTcs.Task;
    }
}
