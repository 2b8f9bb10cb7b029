/*
 * Drives the basket side of the component view model. A search overlay scans the repository and
 * adds or removes matching components, task id and description fields are tied to recently used
 * tasks and the activity session, and commands save, open and import baskets. The BasketSearch
 * properties hold the overlay state: ShowBasketSearch resets them, ExecuteBasketSearchAsync fills
 * them, and the add and remove methods update them in place. Every basket change goes through the
 * basket service, keyed by raw category and file name. The command properties stay null until
 * InitializeBasketFileOpsCommands runs, and each command's enabled state comes from the basket
 * item count and the task id.
 */
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Database.Extensions;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Templates.Services;
using EldeTia.VersionControl;
using DynamicData;
using DynamicData.Binding;
using Humanizer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Splat;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase,
    ISelectionProvider,
    IHandle<DatabaseConnectionEvent>,
    IHandle<TemplateSavedEvent>,
    IHandle<VersionControl.VersionControl.VersionControlEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<ComponentDraftChangedEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>,
    IHandle<ComponentsDiscardedEvent>
{
    /// <summary>
    ///     Opens the basket search overlay panel with categories populated and search cleared
    /// </summary>
    private void ShowBasketSearch()
    {
        // Clears what the previous session left behind, including the running added count, so each
        // time the overlay opens it starts with no results and no summary.
        BasketSearchText = string.Empty;
        BasketSearchResults.Clear();
        BasketSearchResultsSummary = string.Empty;
        BasketSearchAddedCount = 0;

        // Populate categories (same logic as TreePaneViewModel)
        BasketSearchCategories.Clear();
        // The first entry is the sentinel that ExecuteBasketSearchAsync compares against to skip
        // category filtering, so the two string literals must stay identical.
        BasketSearchCategories.Add("All Categories");

        // Data and object categories are merged, de-duplicated case-insensitively and sorted
        // before humanizing. The list therefore shows title-cased display names, not the raw
        // category keys the basket service uses.
        var allCategories = _templateService.DataComponentCategories
            .Concat(_templateService.ObjectComponentCategories)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c)
            .Select(c => c.Humanize(LetterCasing.Title));

        foreach (var category in allCategories)
            BasketSearchCategories.Add(category);

        // Selecting the sentinel after filling the list makes the first search run unfiltered.
        BasketSearchSelectedCategory = "All Categories";
        IsBasketSearchVisible = true;
    }

    /// <summary>
    ///     Executes the repository-based component search with name/type filters
    /// </summary>
    private async Task ExecuteBasketSearchAsync(string? searchText)
    {
        // Each call cancels and replaces the previous token source, so when searches overlap only
        // the newest one publishes results and older ones end in the OperationCanceledException
        // branch.
        _basketSearchCts?.Cancel();
        _basketSearchCts?.Dispose();
        _basketSearchCts = new CancellationTokenSource();
        var ct = _basketSearchCts.Token;

        var trimmed = searchText?.Trim() ?? string.Empty;

        // Inputs shorter than two characters after trimming skip the repository scan. For example,
        // "a" clears the results and shows a hint, while an empty or whitespace-only input clears
        // the summary as well.
        if (trimmed.Length < 2)
        {
            BasketSearchResults.Clear();
            BasketSearchResultsSummary = trimmed.Length > 0 ? "Type at least 2 characters to search" : string.Empty;
            return;
        }

        BasketSearchIsSearching = true;
        BasketSearchResultsSummary = "Searching...";

        // A missing or non-positive BasketSearchLimit setting falls back to 200. The value caps
        // both the scan and the "Showing first" summary.
        var searchLimit = _configuration.GetValue<int>("BasketSearchLimit", 200);
        if (searchLimit < 1) searchLimit = 200;

        try
        {
            // Pre-build a set of category|fileName keys already in the basket
            var basketKeys = new HashSet<string>(
                _basketService.BasketModel.BasketCollection.Select(b => $"{b.Category}|{b.FileName}"),
                StringComparer.OrdinalIgnoreCase);

            // The selection and the basket keys are captured here on the UI thread so the
            // background loop reads fixed values rather than properties that may change meanwhile.
            var selectedCategory = BasketSearchSelectedCategory;
            var isAllCategories = selectedCategory == "All Categories";

            // Run the search on a background thread to keep the UI responsive
            var matchingResults = await Task.Run(async () =>
            {
                var matches = new List<BasketSearchResultItem>();
                var searchLower = trimmed.ToLowerInvariant();

                // Components are streamed from the repository and filtered one at a time, so the
                // scan can stop early at the limit or on cancellation without loading everything
                // first.
                await foreach (var component in _repositoryService.GetComponents(ct))
                {
                    ct.ThrowIfCancellationRequested();

                    // Category filter
                    if (!isAllCategories)
                    {
                        // The dropdown holds humanized names, so the raw category is humanized the
                        // same way before comparing. The check can only match categories produced
                        // by ShowBasketSearch's list.
                        var humanizedCategory = component.Category.Humanize(LetterCasing.Title);
                        if (!humanizedCategory.Equals(selectedCategory, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }

                    // Name/FileName search
                    if (!component.FileName.Contains(searchLower, StringComparison.OrdinalIgnoreCase) &&
                        !component.Name.Contains(searchLower, StringComparison.OrdinalIgnoreCase) &&
                        !component.Category.Contains(searchLower, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // This uses the same "category|fileName" key shape as the set built above,
                    // compared case-insensitively, to mark components that are already in the
                    // basket.
                    var isInBasket = basketKeys.Contains($"{component.Category}|{component.FileName}");

                    // Items already in the basket start unselected, so a bulk add only picks up
                    // new components. RawCategory keeps the unhumanized key needed by the basket
                    // service.
                    matches.Add(new BasketSearchResultItem
                    {
                        Category = component.Category.Humanize(LetterCasing.Title),
                        RawCategory = component.Category,
                        FileName = component.FileName,
                        Name = component.Name,
                        IsSelected = !isInBasket,
                        IsAlreadyInBasket = isInBasket
                    });

                    // Stops at the limit. With a limit of 200, the 200th match ends the loop and
                    // the summary below reports "Showing first 200 results".
                    if (matches.Count >= searchLimit)
                        break;
                }

                return matches;
            }, ct);

            // Checked again after the await because a newer search may have cancelled this one
            // while the background task was returning. Without it, stale results could overwrite
            // the newer ones.
            ct.ThrowIfCancellationRequested();

            // Update the observable collection on the UI thread (already on UI thread after await)
            BasketSearchResults.Clear();
            foreach (var result in matchingResults)
                BasketSearchResults.Add(result);

            // The in-basket count is taken from the returned list, so it counts only matches
            // within the limit and not every basket entry.
            var inBasketCount = matchingResults.Count(r => r.IsAlreadyInBasket);

            if (matchingResults.Count == 0)
                BasketSearchResultsSummary = "No components found";
            else if (matchingResults.Count >= searchLimit)
                BasketSearchResultsSummary = $"Showing first {searchLimit} results ({inBasketCount} already in basket)";
            else
                BasketSearchResultsSummary = $"{matchingResults.Count} component(s) found ({inBasketCount} already in basket)";
        }
        catch (OperationCanceledException)
        {
            // Search was superseded by a newer request, no cleanup needed
        }
        catch (Exception ex)
        {
            // Other failures are logged and shown in the summary line rather than in a dialog, and
            // the results from the previous search are left in place.
            _logger.LogWarning(ex, "Error during basket component search");
            BasketSearchResultsSummary = "Search error — try again";
        }
        finally
        {
            // This runs on every path, including cancellation, so a superseded search also clears
            // the flag.
            BasketSearchIsSearching = false;
        }
    }

    /// <summary>
    ///     Adds all selected (non-already-in-basket) components from search results to the basket
    /// </summary>
    private void AddSearchResultsToBasket()
    {
        // Only items that are both checked and not yet in the basket are sent. Checked items that
        // are already present are ignored, so nothing is added twice.
        var toAdd = BasketSearchResults.Where(r => r.IsSelected && !r.IsAlreadyInBasket).ToList();
        if (toAdd.Count == 0) return;

        // Passes RawCategory, not the humanized display category, because basket entries are keyed
        // by the raw category.
        var componentsToAdd = toAdd.Select(r => (r.RawCategory, r.FileName)).ToList();
        _basketService.BatchAddComponents(componentsToAdd);

        // Mark items as already in basket and deselect them
        foreach (var item in toAdd)
        {
            // Updating the items in place keeps the visible list in step with the basket. Running
            // the command again then finds nothing left to add.
            item.IsAlreadyInBasket = true;
            item.IsSelected = false;
        }

        // This counter accumulates across adds within one overlay session and is reset only by
        // ShowBasketSearch.
        BasketSearchAddedCount += toAdd.Count;
        UpdateBasketSearchSummary();
        _logger.LogInformation("Added {Count} components to basket from search", toAdd.Count);
    }

    /// <summary>
    ///     Adds a single component to the basket
    /// </summary>
    public void BasketSearchAddSingleItem(BasketSearchResultItem? item)
    {
        // A null item throws instead of being ignored. Items already in the basket return without
        // calling the service or changing the counter.
        ArgumentNullException.ThrowIfNull(item);
        if (item.IsAlreadyInBasket) return;

        // Single-item counterpart of AddSearchResultsToBasket. It makes the same flag changes so
        // the row looks the same as after a bulk add.
        _basketService.AddComponent(item.RawCategory, item.FileName);
        item.IsAlreadyInBasket = true;
        item.IsSelected = false;
        BasketSearchAddedCount++;
        UpdateBasketSearchSummary();
        _logger.LogInformation("Added component {Category}/{FileName} to basket from search (double-click)",
            item.RawCategory, item.FileName);
    }

    /// <summary>
    ///     Removes a single component from the basket when the basket checkbox is unchecked
    /// </summary>
    public void BasketSearchRemoveSingleItem(BasketSearchResultItem? item)
    {
        // Returns early when the item is not marked as in the basket, so the service is asked to
        // remove only components this row believes are present.
        ArgumentNullException.ThrowIfNull(item);
        if (!item.IsAlreadyInBasket) return;

        _basketService.RemoveComponent(item.RawCategory, item.FileName);
        item.IsAlreadyInBasket = false;
        // The counter is floored at zero. Removing an item that was in the basket before the
        // search, with nothing added yet, leaves it at 0 instead of -1.
        if (BasketSearchAddedCount > 0) BasketSearchAddedCount--;
        // IsSelected is left unchanged here, so a removed item stays unchecked until the user
        // selects it again.
        UpdateBasketSearchSummary();
        _logger.LogInformation("Removed component {Category}/{FileName} from basket via search dialog",
            item.RawCategory, item.FileName);
    }

    /// <summary>
    ///     Refreshes the result summary text to reflect current IsAlreadyInBasket state
    /// </summary>
    private void UpdateBasketSearchSummary()
    {
        // The limit is re-read from configuration so the "Showing first" wording matches the one
        // ExecuteBasketSearchAsync chose. The count is recomputed from the current item flags
        // rather than from the search.
        var searchLimit = _configuration.GetValue<int>("BasketSearchLimit", 200);
        var inBasketCount = BasketSearchResults.Count(r => r.IsAlreadyInBasket);

        // The row count decides which wording is used. For example, 200 rows with a limit of 200
        // gives "Showing first 200 results (N already in basket)".
        if (BasketSearchResults.Count >= searchLimit)
            BasketSearchResultsSummary = $"Showing first {searchLimit} results ({inBasketCount} already in basket)";
        else
            BasketSearchResultsSummary = $"{BasketSearchResults.Count} component(s) found ({inBasketCount} already in basket)";
    }

    /// <summary>
    /// Task id for the basket. Setting it also overwrites BasketTaskDescription, so code that sets
    /// both must set the id first.
    /// </summary>
    public string? BasketTaskId
    {
        get => _basketTaskId;
        set
        {
            // Raises the change notification before the description is replaced, so subscribers to
            // the id see the new id while the description still holds its old value.
            this.RaiseAndSetIfChanged(ref _basketTaskId, value);
            // Auto-populate the task description from recently-used tasks if available
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Looks up the id in recently used tasks with plain case-sensitive string
                // equality. A hit copies its stored description, and a miss or blank id clears the
                // description.
                var recentTask = _recentlyUsedTasksService.RecentItems
                    .FirstOrDefault(i => i.Key.Equals(value));
                if (recentTask?.Value is not null)
                    BasketTaskDescription = recentTask.Value;
                else
                    BasketTaskDescription = string.Empty;
            }
            else
            {
                BasketTaskDescription = string.Empty;
            }
        }
    }

    /// <summary>
    /// Free text, filled by the BasketTaskId setter, by FindTaskAsync or by a loaded basket's
    /// Title.
    /// </summary>
    public string? BasketTaskDescription
    {
        get => _basketTaskDescription;
        set => this.RaiseAndSetIfChanged(ref _basketTaskDescription, value);
    }

    /// <summary>
    /// True when the activity service has a session. UpdateActivitySessionState keeps it in step
    /// with the session label.
    /// </summary>
    public bool HasActivitySession
    {
        get => _hasActivitySession;
        private set => this.RaiseAndSetIfChanged(ref _hasActivitySession, value);
    }

    /// <summary>
    /// Label for the task tracking system, or "Task" when no session exists.
    /// </summary>
    public string? ActivityLabel
    {
        get => _activityLabel;
        private set => this.RaiseAndSetIfChanged(ref _activityLabel, value);
    }

    public ReactiveCommand<Unit, Unit>? SaveBasketToFileCommand { get; private set; }
    public ReactiveCommand<Unit, Unit>? OpenBasketFileCommand { get; private set; }
    public ReactiveCommand<Unit, Unit>? ImportFromTaskCommitsCommand { get; private set; }
    public ReactiveCommand<Unit, Unit>? ImportFromTaskAttachmentCommand { get; private set; }
    public ReactiveCommand<Unit, Unit>? ExportToTaskAttachmentCommand { get; private set; }
    public ReactiveCommand<Unit, Unit>? FindTaskCommand { get; private set; }
    public ReactiveCommand<Unit, Unit>? CreateDeploymentFromBasketCommand { get; private set; }

    /// <summary>
    /// Builds the basket commands and must run before they are bound, since each command property
    /// is null until then.
    /// </summary>
    private void InitializeBasketFileOpsCommands()
    {
        // These are enabled when there are items in the basket collection
        var hasItems = _sourceCache.CountChanged
            .Select(count => count > 0)
            .StartWith(_sourceCache.Count > 0);

        // TaskId is optional — commands that need it (Import/Export) also need a non-empty TaskId
        var hasTaskId = this.WhenAnyValue(x => x.BasketTaskId)
            .Select(id => !string.IsNullOrWhiteSpace(id));

        // Commands requiring both TaskId and items
        var canPerformOps = hasTaskId.CombineLatest(hasItems, static (t, i) => t && i);

        // Saving and creating a deployment need basket items. Import and find need only a task id,
        // export needs both, and opening a file is always enabled.
        SaveBasketToFileCommand = ReactiveCommand.CreateFromTask(SaveBasketToFileAsync, hasItems);
        // StartWith on hasItems seeds the current count so the commands have an enabled state
        // before the cache first changes.
        OpenBasketFileCommand = ReactiveCommand.CreateFromTask(OpenBasketFileAsync);
        ImportFromTaskCommitsCommand = ReactiveCommand.CreateFromTask(ImportFromTaskCommitsAsync, hasTaskId);
        ImportFromTaskAttachmentCommand = ReactiveCommand.CreateFromTask(ImportFromTaskAttachmentAsync, hasTaskId);
        ExportToTaskAttachmentCommand = ReactiveCommand.CreateFromTask(ExportToTaskAttachmentAsync, canPerformOps);
        FindTaskCommand = ReactiveCommand.CreateFromTask(FindTaskAsync, hasTaskId);
        CreateDeploymentFromBasketCommand = ReactiveCommand.Create(CreateDeploymentFromBasket, hasItems);

        // Initialize activity session state
        UpdateActivitySessionState();
    }

    private void UpdateActivitySessionState()
    {
        var session = _activityService.ActivitySession;
        HasActivitySession = session is not null;
        ActivityLabel = session?.TaskTrackingLabel ?? "Task";
    }

    /// <summary>
    /// Re-reads the session on each change event rather than using data from the message.
    /// </summary>
    public void Handle(ActivitySessionChangedEvent message)
    {
        UpdateActivitySessionState();
    }

    private async Task FindTaskAsync()
    {
        // A blank id returns without a message. The command's can-execute condition normally
        // blocks this case already.
        if (string.IsNullOrWhiteSpace(BasketTaskId))
        {
            return;
        }

        var session = _activityService.ActivitySession;
        // Without a session there is no way to look up the task, so the user is warned and the
        // description is left unchanged.
        if (session is null)
        {
            await MessageBoxHelper
                .GetWarningMessageBox("Find Task",
                    "No task tracking session connected. Please connect to Jira or Azure DevOps first.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
            return;
        }

        try
        {
            IsBusy = true;
            BusyMessage = $"Looking up {session.TaskTrackingLabel} '{BasketTaskId}'...";

            // The looked-up description replaces the current one and is stored as a recent item.
            // The next time this id is typed, the BasketTaskId setter fills the description
            // without another lookup.
            var taskDescription = await session.GetTaskDescription(BasketTaskId);

            BasketTaskDescription = taskDescription;
            _recentlyUsedTasksService.AddItem(new RecentlyUsedItem(BasketTaskId, BasketTaskDescription, DateTime.Now));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to find task '{TaskId}'", BasketTaskId);
            await MessageBoxHelper
                .GetErrorMessageBox("Find Task Failed", ex.Message)
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
        }
        finally
        {
            // Runs even when the lookup throws, so the busy overlay never stays up after an error.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only publishes an event on the current thread. Building the deployment is left to whichever
    /// handlers subscribe to it.
    /// </summary>
    private void CreateDeploymentFromBasket()
    {
        _eventAggregatorService.PublishOnCurrentThread(new CreateDeploymentFromBasketEvent());
    }

    private async Task SaveBasketToFileAsync()
    {
        try
        {
            var topLevel = WindowHelper.Instance.MainWindow;
            if (topLevel is null) return;

            // Suggests a file name from the task id when one is set, for example "T-1.xml", and
            // "basket.xml" otherwise.
            var suggestedName = !string.IsNullOrWhiteSpace(BasketTaskId)
                ? $"{BasketTaskId}.xml"
                : "basket.xml";

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Basket",
                FileTypeChoices =
                [
                    new FilePickerFileType("XML Files") { Patterns = ["*.xml"] },
                    new FilePickerFileType("All Files") { Patterns = ["*.*"] }
                ],
                SuggestedFileName = suggestedName,
                DefaultExtension = "xml"
            });

            // A null result means the user cancelled the picker, so nothing is written.
            if (file is null) return;

            // The basket file carries the task id as Id and the description as Title.
            // ApplyBasketToCollection reads these two fields back the same way.
            var basket = new Basket
            {
                Id = BasketTaskId,
                Title = BasketTaskDescription,
                Items = _basketService.BasketModel.BasketCollection.ToList()
            };

            var filePath = file.Path.LocalPath;
            XmlUtils.SerializeObject(basket, filePath);
            _logger.LogInformation("Saved basket with {Count} items to {FilePath}", basket.Items.Count, filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save basket to file");
            await MessageBoxHelper
                .GetErrorMessageBox("Save Basket Failed", ex.Message)
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
        }
    }

    /// <summary>
    /// The loader is chosen by sniffing the content: deployment XML, basket XML, then a camel-case
    /// JSON basket as a fallback.
    /// </summary>
    private async Task OpenBasketFileAsync()
    {
        try
        {
            var topLevel = WindowHelper.Instance.MainWindow;
            if (topLevel is null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open Basket or Deployment File",
                FileTypeFilter =
                [
                    new FilePickerFileType("XML Files") { Patterns = ["*.xml"] },
                    new FilePickerFileType("All Files") { Patterns = ["*.*"] }
                ],
                AllowMultiple = false
            });

            if (files is null || files.Count == 0) return;

            var filePath = files[0].Path.LocalPath;
            // A path that no longer exists returns quietly instead of showing an error.
            if (!File.Exists(filePath)) return;

            IsBusy = true;
            BusyMessage = "Loading file...";

            var rawContent = await File.ReadAllTextAsync(filePath);

            // The deployment check comes first, so a file whose text contains both markers is
            // loaded as a deployment.
            if (rawContent.Contains("<Deployment"))
            {
                await LoadDeploymentFileAsync(filePath);
            }
            else if (rawContent.Contains("<Basket"))
            {
                LoadBasketFile(filePath);
            }
            else
            {
                try
                {
                    // The JSON fallback expects camel-case property names. A parse error is
                    // reported as an unrecognized file, while a null result throws and ends in the
                    // generic "Open Failed" dialog below.
                    var jsonBasket = System.Text.Json.JsonSerializer.Deserialize<Basket>(rawContent, new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
                    });
                    if (jsonBasket is not null)
                    {
                        ApplyBasketToCollection(jsonBasket);
                        _logger.LogInformation("Loaded JSON basket with {Count} items from {FilePath}", jsonBasket.Items.Count, filePath);
                    }
                    else
                    {
                        throw new InvalidOperationException("File is not a valid basket or deployment file.");
                    }
                }
                catch (System.Text.Json.JsonException)
                {
                    await MessageBoxHelper
                        .GetWarningMessageBox("Invalid File", $"The file '{Path.GetFileName(filePath)}' is not a recognized basket or deployment file.")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open basket file");
            await MessageBoxHelper
                .GetErrorMessageBox("Open Failed", ex.Message)
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
        }
        finally
        {
            // Clears the busy flag set after the picker, and also covers the early returns that
            // happen before the flag was set.
            IsBusy = false;
        }
    }

    /// <summary>
    /// A null result from deserialization returns quietly without changing the basket or the task
    /// fields.
    /// </summary>
    private void LoadBasketFile(string filePath)
    {
        var basket = XmlUtils.DeserializeFromXml<Basket>(filePath);
        if (basket is null) return;

        ApplyBasketToCollection(basket);
        _logger.LogInformation("Loaded basket with {Count} items from {FilePath}", basket.Items.Count, filePath);
    }

    /// <summary>
    /// Merges a deployment file into the basket. Each item path is split into category and file
    /// name by the basket service, and only categories known to the template service are kept.
    /// </summary>
    private async Task LoadDeploymentFileAsync(string filePath)
    {
        var deployFile = DeployFileLoader.DeserializeFromXml(filePath);
        if (deployFile is null)
        {
            await MessageBoxHelper
                .GetWarningMessageBox("Open", "Could not read deployment file.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
            return;
        }

        // The set holds raw category names compared case-insensitively, so a deployment path's
        // category matches regardless of letter case.
        var knownCategories = BuildKnownCategoriesSet();
        var addedCount = 0;
        var skippedCount = 0;

        foreach (var item in deployFile.DeploymentItems)
        {
            var category = _basketService.GetCategoryFromPath(item.Path ?? string.Empty);
            var fileName = _basketService.GetFileNameFromPath(item.Path ?? string.Empty);

            // Paths that give no category or file name are counted as skipped, the same as paths
            // in unknown categories.
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(fileName))
            {
                skippedCount++;
                continue;
            }

            if (!knownCategories.Contains(category))
            {
                skippedCount++;
                continue;
            }

            // Components already in the basket are neither added nor counted as skipped, so a file
            // that only repeats existing entries adds 0 and skips 0.
            if (!_basketService.IsComponentInBasket(category, fileName))
            {
                _basketService.AddComponent(category, fileName);
                addedCount++;
            }
        }

        _logger.LogInformation(
            "Loaded {Added} items from deployment file {FilePath} ({Skipped} non-component items skipped)",
            addedCount, filePath, skippedCount);

        // Warns only when every usable item was rejected. For example, 3 skipped and 0 added shows
        // the warning, while 0 skipped and 0 added stays silent.
        if (skippedCount > 0 && addedCount == 0)
        {
            await MessageBoxHelper
                .GetWarningMessageBox("Open Deployment File",
                    "No matching components found in the current workspace. The deployment file may reference components from a different workspace.")
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow!);
        }
    }

    /// <summary>
    /// Merges rather than replaces: existing basket entries are kept and only new category and
    /// file-name pairs are added.
    /// </summary>
    private void ApplyBasketToCollection(Basket basket)
    {
        // The id must be assigned before the title because the BasketTaskId setter overwrites the
        // description. Swapping these lines would replace the file's Title with a recent-task
        // description or an empty string.
        BasketTaskId = basket.Id;
        BasketTaskDescription = basket.Title;

        var addedCount = 0;
        foreach (var entry in basket.Items)
        {
            // Entries missing a category or file name, and entries already present, are skipped
            // without being counted.
            if (string.IsNullOrEmpty(entry.Category) || string.IsNullOrEmpty(entry.FileName)) continue;
            if (_basketService.IsComponentInBasket(entry.Category, entry.FileName)) continue;
            _basketService.AddComponent(entry.Category, entry.FileName);
            addedCount++;
        }

        _logger.LogInformation("Applied basket: {Added} new items added (task: {TaskId})", addedCount, basket.Id);
    }

    /// <summary>
    /// Uses raw names rather than the humanized ones, because it is matched against categories that
    /// come from file paths.
    /// </summary>
    private HashSet<string> BuildKnownCategoriesSet()
    {
        return new HashSet<string>(
            _templateService.DataComponentCategories
                .Concat(_templateService.ObjectComponentCategories),
            StringComparer.OrdinalIgnoreCase);
    }
}
