using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using EldeTia.Client.Controls;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Models;
using EldeTia.Foundation;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Git;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.VersionControl;
using EldeTia.VersionControl.VersionControl;
using DynamicData;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Path = System.IO.Path;
using MsBox.Avalonia.Models;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;
/// <summary>
/// Unified component management tab - consolidates TemplateView and TfsView functionality
/// </summary>
public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider, 
    IHandle<DatabaseConnectionEvent>, 
    IHandle<TemplateSavedEvent>,
	IHandle<VersionControlEvent>,
	IHandle<ActivitySessionChangedEvent>,
    IHandle<ComponentDraftChangedEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>,
    IHandle<ComponentsDiscardedEvent>
{
	/// <summary>
    /// Flushes in-memory version status updates to UI proxies and raises property changes
    /// </summary>
    private async Task FlushVersionStatusToUi(Dictionary<string, DynamicProxy<SqlComponent>> componentFileMap)
    {
        // Proxy updates must run on the UI thread because they raise property changes bound to the
        // grid.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var kvp in componentFileMap)
            {
                var proxy = kvp.Value;
                // The proxy copy is synced from the proxied object first, so the change
                // notifications below report the new value.
                proxy.SetProperty(nameof(SqlComponent.VersionStatus), proxy.ProxiedObject.VersionStatus);
                proxy.RaisePropertyChanged(nameof(SqlComponent.VersionStatus));
                // ProxiedObject is raised as well so that bindings to the whole object
                // re-evaluate, not just the VersionStatus column.
                proxy.RaisePropertyChanged(nameof(DynamicProxy<SqlComponent>.ProxiedObject));
            }

            UpdateHasSelectedItemsWithChanges();
        });

        // Only the non-basket view forwards status to the basket service, keyed by component id
        // without regard to case. A later entry with the same id overwrites an earlier one.
        if (!IsBasketMode)
        {
            var metadataUpdates = new Dictionary<string, ComponentMetadataUpdate>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in componentFileMap)
            {
                var proxy = kvp.Value;
                metadataUpdates[proxy.ProxiedObject.Id] = new ComponentMetadataUpdate
                {
                    VersionStatus = proxy.ProxiedObject.VersionStatus
                };
            }

            // The basket is notified only when at least one status was flushed, so an empty map
            // sends nothing.
            if (metadataUpdates.Count > 0)
            {
                _basketService.NotifyComponentMetadataUpdated(metadataUpdates);
            }
        }
    }

#if LEFT_OUT_REPEATED_MEMBER // repeats ShowVersionControlHistoryAsync of ComponentViewModel.DiffAndHistory.cs, the fuller copy
	/// <summary>
    /// Shows the version control history for the currently selected components
    /// </summary>
    private async Task ShowVersionControlHistoryAsync()
	{
		// A null service, a null session or an invalid session all end with a warning toast.
		// System types other than Git and Tfs do nothing.
		if (_versionControlSessionService?.CurrentVersionControlSession is not { } sessionBase || !sessionBase.IsValid)
		{
			ToastHelper.ShowWarningToast(WindowHelper.Instance.MainWindow, "Version Control", "No valid version control session is configured");
			return;
		}

		switch (sessionBase.VersionControlSystem)
		{
			case VersionControlSystem.Git:
				await ShowGitHistoryInternalAsync(sessionBase);
				break;
			case VersionControlSystem.Tfs:
				await ShowTfsHistoryAsync();
				break;
		}
	}
#endif

	/// <summary>
    /// Performs the actual git pull operation
    /// </summary>
    private async Task GitPullAsync()
    {
		try
		{
			_logger.LogInformation("GitPullAsync - Starting from component view");
			var versionControlSessionBase = _versionControlSessionService?.CurrentVersionControlSession;

	        if (versionControlSessionBase == null || !versionControlSessionBase.IsValid)
			{
				_logger.LogWarning("No valid version control session available");
				await MessageBoxHelper.GetWarningMessageBox("Version Control", "No valid version control session is configured.").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
				return;
			}

			var isTfs = versionControlSessionBase.VersionControlSystem == VersionControlSystem.Tfs;
		    // BeginBusyOperation returns the token the pull observes. The busy state is ended in
		    // the finally block on every path.
		    var ct = BeginBusyOperation(isTfs ? "Getting latest..." : "Pulling changes...");
	        try
	        {
		        await versionControlSessionBase.Pull(cancellationToken: ct);
		        _logger.LogInformation("Pull/Get Latest completed successfully");
		        // Status is refreshed before the success dialog so the status blocks already show
		        // the result while the dialog is open.
		        UpdateVersionControlStatus(); // Update the status blocks to reflect the pull/get latest result

		        var pullSuccessMsg = isTfs
			        ? "Successfully retrieved latest from server."
			        : "Successfully pulled changes from remote repository.";
		        await MessageBoxHelper.GetInformationMessageBox(isTfs ? "Get Latest Complete" : "Pull Complete", pullSuccessMsg).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
	        }
	        catch (OperationCanceledException)
	        {
		        _logger.LogInformation("Pull/Get Latest cancelled by user");
		        // Don't show error - user intentionally cancelled
	        }
	        catch (GitMergeConflictException ex)
	        {
		        _logger.LogWarning(ex, "Pull resulted in merge conflicts");
		        await MessageBoxHelper.GetWarningMessageBox("Merge Conflicts", "There are merge conflicts that need to be resolved.\n\nOpen the Incoming view to resolve the conflicts, then complete the merge.").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
		        // This return still runs the finally block, so the busy state is cleared after a
		        // merge conflict.
		        return;
	        }
	        catch (Exception ex)
	        {
		        _logger.LogError(ex, "Failed to pull/get latest");
		        var dialog = VersionControlErrorDialog.FromErrorMessage(
			        isTfs ? "Get Latest Failed" : "Pull Failed",
			        ex.Message);
		        await dialog.ShowDialog(WindowHelper.Instance.MainWindow);
	        }
	        finally
	        {
		        EndBusyOperation();
	        }
        }
        catch (Exception ex)
        {
            // The outer handler catches failures thrown before or outside the inner try, for
            // example from showing the warning dialog. EndBusyOperation may then run without a
            // matching begin.
            EndBusyOperation();
            _logger.LogError(ex, "Unhandled exception in GitPullAsync");
        }
    }

	/// <summary>
    /// Fetches remotely-tracked data updates without merging automatically.
    /// </summary>
    private async Task GitFetchAsync()
    {
        try
        {
            _logger.LogInformation("GitFetchAsync - Starting from component view");
            // Only a Git session can fetch. A Tfs or invalid session returns silently, with no
            // dialog.
            var session = _versionControlSessionService?.CurrentVersionControlSession as GitVersionControlSession;

            if (session is not { IsValid: true })
            {
                _logger.LogWarning("No valid Git session available for fetch");
                return;
            }

            var ct = BeginBusyOperation("Fetching changes...");
            try
            {
                await session.Fetch(ct);
                _logger.LogInformation("Fetch completed successfully");
                await MessageBoxHelper.GetInformationMessageBox("Fetch Complete", "Successfully fetched changes from remote repository.").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Fetch cancelled by user");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch changes");
                var dialog = VersionControlErrorDialog.FromErrorMessage("Fetch Failed", ex.Message);
                await dialog.ShowDialog(WindowHelper.Instance.MainWindow);
            }
            finally
            {
                EndBusyOperation();
            }
        }
        catch (Exception ex)
        {
            EndBusyOperation();
            _logger.LogError(ex, "Unhandled exception in GitFetchAsync");
        }
    }

	#region Selection Provider

	public bool ShowCategoryColumn
	{
		get => _showCategoryColumn;
		set => this.RaiseAndSetIfChanged(ref _showCategoryColumn, value);
	}

	#endregion

	#region Commands

	public ReactiveCommand<Unit, Unit> FindReferencedLookupsCommand { get; private set; } = null!;
	public ReactiveCommand<Unit, Unit> FindReferencingComponentsCommand { get; private set; } = null!;

	/// <summary>
	/// Observable that determines when lookup commands can execute.
	/// Requires at least one component selected and a database connection.
	/// </summary>
	private IObservable<bool> CanFindLookups()
	{
		// Re-evaluated whenever the selection count or the connection state changes. Both must
		// hold for the command to run.
		return this.WhenAnyValue(
			x => x.SelectedItemsCount,
			x => x.HasDatabaseConnection,
			(count, hasDb) => count > 0 && hasDb);
	}

	/// <summary>
	/// Finds components referenced by the selected component's templates (lookups to other tables)
	/// and opens a new tab with the results.
	/// </summary>
	private async Task FindReferencedLookupsAsync()
	{
		var selectedComponents = GetSelectedComponentsFromGrid();
		if (selectedComponents.Count == 0)
		{
			ToastHelper.ShowInformationToast(WindowHelper.Instance.MainWindow, "No Selection", "Select a component to find its dependencies");
			return;
		}

#if LEFT_OUT_REPEATED_MEMBER // stray check of an older design: SqlComponent has no CreateMethod and grid rows are never loaded from a query (client_libs.md)
		// If records were created from DB query results, we already have the data - no need to query again
		if (selectedComponents.Any(x => x.CreateMethod == CreateMethod.DynamicQuery))
		{
			ToastHelper.ShowInformationToast(WindowHelper.Instance.MainWindow, "Dependencies", "Selected components were loaded from a query.");
			return;
		}
#endif

		// Only the first selected component is searched, even when several rows are selected.
		var selectedComponent = selectedComponents.First();
		// Components already in this grid are excluded from results, which stops the dependency
		// walk from listing the root or rows already shown.
		var sourceComponentIds = this._sourceCache.Items.Select(x => x.ProxiedObject.Id).ToHashSet();

		var dbSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
        var fileSystem = _workspaceService.RequireCurrent;
		var templates = _templateService.GetTemplates().Cast<DataTemplate>().ToList();

		// Find templates for the selected component by its DefinitionId and ComponentName
		var matchingTemplates = templates.Where(t =>
            t.ComponentId != null &&
			t.ComponentId.Equals(selectedComponent.DefinitionId) &&
			!string.IsNullOrEmpty(t.Category) &&
			!string.IsNullOrEmpty(t.Name) &&
			t.Category.Equals(selectedComponent.Category, StringComparison.OrdinalIgnoreCase) &&
			t.Name.Equals(selectedComponent.FileName, StringComparison.OrdinalIgnoreCase))
			.ToList();

		if (matchingTemplates.Count == 0)
		{
			ToastHelper.ShowInformationToast(WindowHelper.Instance.MainWindow, "No Template Found", $"No template found for component '{selectedComponent.FileName}' in category '{selectedComponent.Category}'");
			return;
		}

		// Collect all referenced component IDs from matching templates
		var results = new List<SqlComponent>();
		foreach (var template in matchingTemplates)
		{
			foreach (var table in template.Tables)
			{
				foreach (var column in table.Columns)
				{
					if (column.Lookups != null)
					{
						foreach (var lookup in column.Lookups)
						{
							if (!string.IsNullOrEmpty(lookup.ReferenceId))
							{
								// The lookup target is resolved by exact ComponentId equality.
								// Lookups whose target template is not loaded are skipped.
								var lookupTable = templates.FirstOrDefault(t => t.ComponentId == lookup.ReferenceId);
								// Check if this component is already in the list (stop searching if root is present)
								if (lookupTable == null || sourceComponentIds.Contains(lookupTable.ComponentId))
									continue;

								// The same lookup target can be added more than once when several
								// columns or templates reference it, because results are not
								// deduplicated.
								results.Add(new SqlComponent(lookupTable.Category, lookupTable.Name));
							}
						}
					}

					if (column.XmlColumn != null)
					{
						QueryXpathLookups(column.XmlColumn.Xpaths, templates, sourceComponentIds, results);
					}
				}
			}
		}

		if (results.Count == 0)
		{
			ToastHelper.ShowInformationToast(WindowHelper.Instance.MainWindow, "No Dependencies", $"No lookup dependencies found for '{selectedComponent.FileName}'");
			return;
		}

		OpenLookupResultsTab($"Dependencies of {selectedComponent.FileName}", results);
	}

	/// <summary>
	/// Checks whether any lookup of the template, including nested xpath lookups, references one of the given tables.
	/// </summary>
	private static bool HasTemplateLookupToTables(DataTemplate template, HashSet<string> tableNames)
	{
		foreach (var table in template.Tables)
		{
			foreach (var column in table.Columns)
			{
				if (column.Lookups != null && column.Lookups.Count > 0)
				{
					foreach (var lookup in column.Lookups)
					{
						// Only lookups that carry a ReferenceId count, and the match is made on
						// the lookup's table name, not on its ReferenceId.
						if (!string.IsNullOrEmpty(lookup.ReferenceId) && tableNames.Contains(lookup.Table))
						{
							return true;
						}
					}
				}

				if (column.XmlColumn != null && HasXpathLookupToTables(column.XmlColumn.Xpaths, tableNames))
				{
					return true;
				}
			}
		}

		return false;
	}

	private List<SqlComponent> GetSelectedComponentsFromGrid() =>
		ComponentSource?.RowSelection?.SelectedItems.OfType<DynamicProxy<SqlComponent>>().Select(p => p.ProxiedObject).ToList() ?? [];

	/// <summary>
	/// The xpath counterpart of the column lookup walk in FindReferencedLookupsAsync; nested xpaths are searched too.
	/// </summary>
	private static void QueryXpathLookups(List<XmlColumnXpath>? xpaths, List<DataTemplate> templates, HashSet<string> sourceComponentIds, List<SqlComponent> results)
	{
		if (xpaths == null)
			return;

		foreach (var xpath in xpaths)
		{
			foreach (var lookup in xpath.Lookups ?? [])
			{
				if (string.IsNullOrEmpty(lookup.ReferenceId))
					continue;
				var lookupTable = templates.FirstOrDefault(t => t.ComponentId == lookup.ReferenceId);
				if (lookupTable == null || sourceComponentIds.Contains(lookupTable.ComponentId))
					continue;
				results.Add(new SqlComponent(lookupTable.Category, lookupTable.Name));
			}

			QueryXpathLookups(xpath.Xpaths, templates, sourceComponentIds, results);
		}
	}

	/// <summary>
	/// This is the xpath counterpart of HasTemplateLookupToTables. A null list means no lookups.
	/// </summary>
	private static bool HasXpathLookupToTables(List<XmlColumnXpath>? xpaths, HashSet<string> tableNames)
	{
		if (xpaths == null)
		{
			return false;
		}

		foreach (var xpath in xpaths)
		{
			if (xpath.Lookups != null)
			{
				foreach (var lookup in xpath.Lookups)
				{
					if (!string.IsNullOrEmpty(lookup.ReferenceId) && tableNames.Contains(lookup.Table))
					{
						return true;
					}
				}
			}

			// Nested xpaths are searched recursively with no depth limit. The recursion ends only
			// where the template data stops nesting.
			if (xpath.Xpaths != null && xpath.Xpaths.Count > 0 && HasXpathLookupToTables(xpath.Xpaths, tableNames))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Opens a new tab showing lookup results as a filtered view.
	/// </summary>
	private void OpenLookupResultsTab(string title, List<SqlComponent> components)
	{
		try
		{
			_lookupsLogger.LogInformation("Opening lookup results tab: {Title} with {Count} components", title, components.Count);

			_eventAggregatorService.PublishOnCurrentThread(new OpenLookupResultsEvent(title, components));
		}
		catch (Exception ex)
		{
			_lookupsLogger.LogError(ex, "Failed to open lookup results tab: {Title}", title);
		}
	}

	#endregion

	/// <summary>
	/// Sets a filter to show only the specified components (used for lookups results tabs).
	/// </summary>
	public void SetComponentFilter(List<SqlComponent> components)
	{
		// Storing the list turns this view into a lookup results tab. LoadFromComponentFilter
		// reads it to fill the source cache.
		_componentFilter = components;
		_showCategoryColumn = true;

		// Remove old column filters and recreate with proper display formatters
		_filterManager.RemoveColumnFilter(_basketFilter);
		_filterManager.RemoveColumnFilter(_databaseStatusFilter);
		_filterManager.RemoveColumnFilter(_workspaceStatusFilter);
		_filterManager.RemoveColumnFilter(_versionStatusFilter);
		_filterManager.RemoveColumnFilter(_categoryFilter);

		// Recreate filters with display formatters now that we know this is a lookup tab
		_databaseStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
			_sourceCache,
			proxy => proxy?.GetProperty<string>("DatabaseStatus") ?? string.Empty,
			onFilterChanged: () => _sourceCache.Refresh(),
			displayTextMapper: MapDatabaseStatusToDisplayText);

		_workspaceStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
			_sourceCache,
			proxy =>
			{
				// A draft is encoded by appending "|Draft" to the file status, so the filter
				// treats draft and non-draft rows with the same status as different values.
				var base_ = proxy?.GetProperty<string>("FileStatus") ?? string.Empty;
				var hasDraft = proxy?.GetProperty<bool>("HasDraft") ?? false;
				return hasDraft ? $"{base_}|Draft" : base_;
			},
			onFilterChanged: () => _sourceCache.Refresh(),
			displayTextMapper: MapWorkspaceStatusToDisplayText);

		_versionStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
			_sourceCache,
			proxy => proxy?.GetProperty<string>("VersionStatus") ?? string.Empty,
			onFilterChanged: () => _sourceCache.Refresh(),
			displayTextMapper: MapVersionStatusToDisplayText);

		_basketFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
			_sourceCache,
			proxy => proxy?.GetProperty<bool>("IsInBasket") == true ? "InBasket" : "NotInBasket",
			onFilterChanged: () => _sourceCache.Refresh(),
			displayTextMapper: status => status == "InBasket" ? "In Basket" : "Not in Basket");

		_categoryFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
			_sourceCache,
			proxy => proxy?.ProxiedObject.Category ?? string.Empty,
			onFilterChanged: () => _sourceCache.Refresh(),
			displayTextMapper: null); // No display formatter for category

		// Recreate the tree data grid source for the lookup results
		ComponentSource = new ComponentGridBuilder(_componentSource, _basketService)
			.WithBasketFilter(_basketFilter)
			.WithDatabaseStatusFilter(_databaseStatusFilter)
			.WithWorkspaceStatusFilter(_workspaceStatusFilter)
			.WithVersionStatusFilter(_versionStatusFilter)
			.WithCategoryFilter(_categoryFilter)
			.WithCategoryColumn(true)
			.Build();

		// Re-add the filters to the manager
		_filterManager.AddColumnFilter(_basketFilter);
		_filterManager.AddColumnFilter(_databaseStatusFilter);
		_filterManager.AddColumnFilter(_workspaceStatusFilter);
		_filterManager.AddColumnFilter(_versionStatusFilter);
		_filterManager.AddColumnFilter(_categoryFilter);

		// Reconfigure and re-subscribe to selection changes
		var rowSelection = ComponentSource.RowSelection ?? throw new InvalidOperationException("RowSelection is not available on ComponentSource.");
		rowSelection.SingleSelect = false;
		rowSelection.SelectionChanged += (_, _) =>
		{
			SelectedItemsCount = rowSelection!.SelectedItems.Count;
			UpdateSelectedDraftCount();
			// The total count passed here is the number of rows in the component source, not the
			// number in the filter list.
			_selectionStateService.UpdateSelection(SelectedItemsCount, _componentSource.Count);
			UpdateHasSelectedItemsWithChanges();
		};
	}

	/// <summary>
	/// Populates the source cache from the component filter when a lookup results tab is opened.
	/// This allows the filter manager to work properly with lookup resutls.
	/// </summary>
	private void LoadFromComponentFilter()
	{
		// A null or empty filter leaves the source cache as it is.
		if (_componentFilter == null || _componentFilter.Count == 0)
		{
			return;
		}

		var componentsBasePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components");
		var componentProxies = _componentFilter.Select(c =>
		{
			var proxy = _proxyCache.GetOrCreate(c);
			// Property changes are grouped between BeginUpdate and EndUpdate. The finally block
			// makes sure EndUpdate runs even if a file check throws.
			proxy.BeginUpdate();
			try
			{
				// Every row starts as Clean in the database column. The background check may later
				// change it to NotFound.
				proxy.SetProperty("DatabaseStatus", "Clean");

				// Check if the file exists and set status
				var filePath = Path.Combine(componentsBasePath, c.RelativeFileName);
				if (File.Exists(filePath))
				{
					proxy.SetProperty("FileStatus", "Clean");
					var lastModified = new FileInfo(filePath).LastWriteTime;
					proxy.SetProperty("LastModified", lastModified);
				}
				else
				{
					proxy.SetProperty("FileStatus", "NotFound");
					// DateTime.MinValue marks a missing file in the LastModified column.
					proxy.SetProperty("LastModified", DateTime.MinValue);
				}

				// Basket membership compares category and file name with case-sensitive equality.
				var isInBasket = _basketService.BasketModel.BasketCollection.Any(b =>
					b.Category == c.Category && b.FileName == c.FileName);
				proxy.SetProperty("IsInBasket", isInBasket);
			}
			finally
			{
				proxy.EndUpdate();
			}
			return proxy;
		}).ToList();

		// Add all components to the source cache
		_sourceCache.Edit(innerCache =>
		{
			// Clear and add run in one edit, so subscribers see a single change set instead of an
			// empty grid followed by a refill.
			innerCache.Clear();
			innerCache.AddOrUpdate(componentProxies);
		});

		_lookupsLogger.LogInformation("Loaded {Count} components from filter for '{Title}'", componentProxies.Count, Title);

		// Start background DB verification — hydrates Variables and marks rows
		// whose definition is missing from the DB as NotFound
		var lookupDbSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
		if (lookupDbSession != null)
		{
			// The task is stored and not awaited, so this method returns before the database check
			// ends.
			_backgroundDatabaseTask = LoadComponentFilterDatabaseStatusAsync(lookupDbSession);
		}
	}

	/// <summary>
	/// Background worker that walks all templates referenced by the dependency loaded rows,
	/// runs each `DynamicQueries` entry against the live database, and hydrates the rows
	/// that match by id. Rows whose definition is missing from the DB render as NotFound.
	/// </summary>
	private async Task LoadComponentFilterDatabaseStatusAsync(IDatabaseSession dbSession)
	{
		Dictionary<string, SqlComponent> dbComponentsById;

		try
		{
			// Resolve templates for every loaded row up front, deduped by ComponentId.
			// One template can produce multiple components when its DynamicQueries return
			// more than one row, so we work at template granularity.
			var templatesById = new Dictionary<string, DataTemplate>(StringComparer.Ordinal);
			foreach (var proxy in this._sourceCache.Items)
			{
				var template = FindTemplateForComponent(proxy.ProxiedObject);
				if (template?.ComponentId != null)
				{
					templatesById.TryAdd(template.ComponentId, template);
				}
			}

			if (templatesById.Count == 0)
			{
				_lookupsLogger.LogDebug("Dependency-tab DB verification: no templates resolved for any row");
				return;
			}

			dbComponentsById = new Dictionary<string, SqlComponent>(StringComparer.OrdinalIgnoreCase);
			foreach (var template in templatesById.Values)
			{
				try
				{
					if (template.DynamicQueries.Any())
					{
						foreach (var dynamicQuery in template.DynamicQueries)
						{
							var components = await GetComponentsFromQuery(dbSession, template, dynamicQuery);
							foreach (var c in components)
							{
								// Ids are lower-cased as keys even though the dictionary already
								// ignores case. Rows are looked up with the same lower-casing
								// below.
								dbComponentsById[c.Id.ToLowerInvariant()] = c;
							}
						}
					}
					else
					{
						// A template without dynamic queries yields one synthetic component from
						// its category and name. A row with that id is then treated as present in
						// the database.
						var synthetic = new SqlComponent(template.Category ?? string.Empty, template.Name ?? string.Empty)
						{
							DefinitionId = template.ComponentId ?? string.Empty
						};
						dbComponentsById[synthetic.Id.ToLowerInvariant()] = synthetic;
					}
				}
				catch (Exception ex)
				{
					// A failing template is logged and skipped, so its rows are later marked
					// NotFound instead of aborting the whole check.
					_lookupsLogger.LogWarning(ex, "Dependency-tab DB verification query failed for template '{Template}'", template.Name);
				}
			}

			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				// The tab may have been closed while the queries ran. Touching proxies after
				// disposal is then skipped.
				if (_isDisposed) return;

				int verified = 0, missing = 0;
				foreach (var proxy in this._sourceCache.Items)
				{
					var id = proxy.ProxiedObject.Id.ToLowerInvariant();
					if (dbComponentsById.TryGetValue(id, out var dbComponent))
					{
						proxy.ProxiedObject.Variables = dbComponent.Variables;
						proxy.ProxiedObject.VariablesSourceConnection = dbSession.ConnectionSummary;
						// DefinitionId and TemplateName are filled in only when the row has none,
						// so values set by the dependency walk are kept.
						if (string.IsNullOrEmpty(proxy.ProxiedObject.DefinitionId) && !string.IsNullOrEmpty(dbComponent.DefinitionId))
						{
							proxy.ProxiedObject.DefinitionId = dbComponent.DefinitionId;
						}
						if (string.IsNullOrEmpty(proxy.ProxiedObject.TemplateName) && !string.IsNullOrEmpty(dbComponent.TemplateName))
						{
							proxy.ProxiedObject.TemplateName = dbComponent.TemplateName;
						}
						proxy.SetProperty("DatabaseStatus", "Clean");
						verified++;
					}
					else
					{
						proxy.SetProperty("DatabaseStatus", "NotFound");
						missing++;
					}
					proxy.RaisePropertyChanged("DatabaseStatus");
				}

				// The filter is refreshed so its value list includes any new NotFound status.
				_databaseStatusFilter?.Refresh();
				_lookupsLogger.LogInformation("Dependency-tab DB verification: {Verified} hydrated, {Missing} not-found across {Templates} template(s)", verified, missing, templatesById.Count);
			});
		}
		catch (Exception ex)
		{
			_lookupsLogger.LogError(ex, "Dependency-tab background DB verification failed");
		}
	}

	/// <summary>
	/// Finds the matching DataTemplate for a loaded SqlComponent. Uses the DefinitionId
	/// the dependency walker populated, or a category lookup when there is none.
	/// </summary>
	private DataTemplate? FindTemplateForComponent(SqlComponent component)
	{
		var templates = _templateService.GetTemplates().OfType<DataTemplate>();
		if (!string.IsNullOrEmpty(component.DefinitionId))
		{
			// An existing DefinitionId is matched exactly and case-sensitively, and the category
			// is not checked. A stale id that matches no template returns null.
			return templates.FirstOrDefault(t => t.ComponentId != null && t.ComponentId.Equals(component.DefinitionId, StringComparison.Ordinal));
		}
		if (!string.IsNullOrEmpty(component.Category))
		{
			// Without a DefinitionId, the first template with the same category, ignoring case, is
			// used, even if several templates share that category.
			var byCategory = templates.FirstOrDefault(t => t.Category != null && t.Category.Equals(component.Category, StringComparison.OrdinalIgnoreCase));
			// Stamp the resolved ComponentId so subsequent re-opens hit the fast path
			if (byCategory?.ComponentId != null) component.DefinitionId = byCategory.ComponentId;
			return byCategory;
		}
		return null;
	}

	#region Script Commands

	private async Task CreateScriptAsync()
	{
		await CreateScriptForComponents(asDelete: false);
	}

	private async Task CreateDeleteScriptAsync()
	{
		await CreateScriptForComponents(asDelete: true);
	}

#if LEFT_OUT_REPEATED_MEMBER // stray copy of the create-script run (ModalBusy*, _themeService, _fileWatcherDebounceService declared nowhere); CreateScriptForComponents of ComponentViewModel.ScriptCreation.cs is the current one
	/// <summary>
	/// Core logic for creating insert or delete scripts for selected components
	/// </summary>
	private async Task CreateScriptInternalAsync(bool asDelete)
	{
		try
		{
			var selectedComponents = GetSelectedComponentsFromGrid();

			if (selectedComponents.Count == 0)
			{
				ToastHelper.ShowInformationToast(WindowHelper.Instance.MainWindow, "No Selection", "Please select at least one component to create a script");
				return;
			}

			var dbSession = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
			if (dbSession == null)
			{
				await MessageBoxHelper.GetWarningMessageBox("No Database Connection", "Please connect to a database to create a script.").ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
				return;
			}

			// Determine the working directory based on Source Control mode
			string workingDirectory;
            var fsWorkspace = _workspaceService.RequireCurrent;

            if (IsBasketMode)
			{
				workingDirectory = Path.Combine(fsWorkspace.ProjectDirectory.FullName, "scripts");
			}
			else
			{
				workingDirectory = Path.Combine(fsWorkspace.ProjectDirectory.FullName, "scripts");
			}

			// Create the directory if it doesn't exist
			if (!Directory.Exists(workingDirectory))
			{
				Directory.CreateDirectory(workingDirectory);
			}

			// Clear the scripts directory before creating new scripts (only in File System mode)
			if (!IsBasketMode)
			{
				try
				{
					foreach (var filePath in Directory.GetFiles(workingDirectory))
					{
						File.Delete(filePath);
					}
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Failed to clear scripts directory before creating new scripts");
				}
			}

			var createdFiles = new List<string>();
			var erroredComponents = new List<(string componentName, string error)>();
			var successCount = 0;
			var errorCount = 0;
			var notExtractableCount = 0;

			// Show progress indicator
			ModalBusyProgress = 0;
			// The progress shown is i before processing item i, so the last step reads (n-1)/n
			// until the bar closes.
			ModalBusyTotal = selectedComponents.Count;
			IsModalBusy = true;
			ModalBusyText = $"{(asDelete ? "Creating delete" : "Creating insert")} scripts... (0/{selectedComponents.Count})";

			var ct = BeginBusyOperation();

			_logger.LogInformation("Starting bulk script creation for {Count} components (AsDelete: {AsDelete})", selectedComponents.Count, asDelete);

			try
			{
				// Build lookup table for extraction strategies by component id
                var templateByDefinitionId = new Dictionary<string, IEldeTiaTemplate>(StringComparer.OrdinalIgnoreCase);
                foreach (var template in this._templateService.GetTemplates())
                {
                    if (!string.IsNullOrEmpty(template.ComponentId) && !templateByDefinitionId.ContainsKey(template.ComponentId))
                    {
                        templateByDefinitionId.Add(template.ComponentId, template);
                    }
                }

				// Process each component
				var damagedComponents = new List<DynamicProxy<SqlComponent>>();
				for (var i = 0; i < selectedComponents.Count; i++)
				{
					var proxyComponent = selectedComponents[i];
					var component = proxyComponent.ProxiedObject;
					var componentName = $"{component.Category}.{component.FileName}";
					ModalBusyProgress = i;
					ModalBusyText = $"{(asDelete ? "Creating delete" : "Creating insert")} scripts... ({i}/{selectedComponents.Count}) - {component.FileName}";

					try
					{
						// Extract script using bulk extraction (loads all components from db and write to disk in separate operation)
						var extractionResult = await ExtractComponentBulkAsync(component, dbSession, workingDirectory, asDelete, ct, templateByDefinitionId);

						if (extractionResult.Success && extractionResult.GeneratedScriptPath != null)
						{
							createdFiles.Add(extractionResult.GeneratedScriptPath);
							successCount++;
							_logger.LogDebug("Script created for component {Component}: {Path}", componentName, extractionResult.GeneratedScriptPath);
						}
						else if (string.IsNullOrEmpty(extractionResult.TemplateDeleteStatement))
						{
							notExtractableCount++;
							_logger.LogInformation("Component {Component} is not extractable: {Reason}", componentName, extractionResult.MessageText);
						}
						else
						{
							_logger.LogError("Failed to create script for component {Component}: {Error}", componentName, extractionResult.MessageText);
							erroredComponents.Add((componentName, extractionResult.MessageText ?? "Unknown error"));
							errorCount++;
						}
					}
					catch (EldeTia.Database.Exceptions.DataDefinitionException ex)
					{
						_logger.LogError(ex, "Data-integrity failure extracting script for component {Component}", componentName);
						damagedComponents.Add(proxyComponent);
						erroredComponents.Add((componentName, $"Damaged JSON: {ex.Message}"));
						errorCount++;
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "Exception while creating script for component {Component}", componentName);
						erroredComponents.Add((componentName, ex.Message));
						errorCount++;
					}

					// Small delay to allow cancellation checks
					await Task.Delay(10, ct);
				}

				if (damagedComponents.Count > 0)
				{
                    // The removal is queued at background priority and not awaited, so the result
                    // toast below can appear before the damaged rows leave the grid.
                    _ = Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        try
                        {
                            foreach (var proxy in damagedComponents)
                            {
                                // The lookup guards Remove so that a row already dropped by a
                                // refresh since selection is skipped.
                                if (_sourceCache.Lookup(proxy.ProxiedObject.Id).HasValue)
                                {
                                    _sourceCache.Remove(proxy.ProxiedObject);
                                }
                            }

                            ComponentSource.RowSelection?.Clear();
                            // A workspace refresh is scheduled so the removed rows can come back
                            // from disk once their files are readable again.
                            _fileWatcherDebounceService.ScheduleRefresh("component-extract");
                        }
                        catch (Exception cleanupEx)
                        {
                            _logger.LogWarning(cleanupEx, "Failed to remove damaged components from grid after script extraction");
                        }
                    }, DispatcherPriority.Background);
				}

				_logger.LogInformation("Bulk script creation completed: {Success} succeeded, {Errors} failed, {NotExtractable} not extractable", successCount, errorCount, notExtractableCount);
			}
			finally
			{
				EndBusyOperation();
			}

			// Show results
			if (successCount > 0)
			{
				var message = $"Script(s) created for {successCount} component(s).";
				if (notExtractableCount > 0)
				{
					message += $"\n{notExtractableCount} not extractable.";
				}
				if (errorCount > 0)
				{
					message += $"\n{errorCount} failed.";
				}
				ToastHelper.ShowInformationToast(WindowHelper.Instance.MainWindow, "Scripts Created", message);

				if (createdFiles.Count > 0)
				{
					_backgroundDatabaseTask = _themeService.OpenScriptsAsBufferTabs(
						createdFiles,
						EventAggregatorService,
						DatabaseService,
						_logger,
						deleteFiles: false);
				}
			}
			else
			{
				ToastHelper.ShowInformationToast(WindowHelper.Instance.MainWindow, "No Scripts Created", "No scripts could be created");
			}
		}
		catch (OperationCanceledException)
		{
			_logger.LogInformation("Script creation was cancelled by user");
			// User cancelled - bulk operation catcher handles severing the connection.
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Script creation failed");
			var dialog = VersionControlErrorDialog.FromErrorMessage(asDelete ? "Delete Script Creation Failed" : "Insert Script Creation Failed", $"An unexpected error occurred: {ex.Message}");
			await dialog.ShowDialog(WindowHelper.Instance.MainWindow);
		}
		finally
		{
			// Hide progress indicator
			IsModalBusy = false;
			// EndBusyOperation also runs in the inner finally, so on the normal path it is called
			// twice, and it is called once when validation returns before BeginBusyOperation.
			EndBusyOperation();
		}
	}
#endif

#if LEFT_OUT_REPEATED_MEMBER // stray script-extraction copy (reads _scriptExtractionService and result fields declared nowhere); ExtractComponentCoreAsync of ComponentViewModel.ExtractToLocation.cs is the current bulk extraction
	/// <summary>
	/// Extracts the component using the extraction service. This is bulk logic and will load all required components from the database.
	/// </summary>
	private async Task<BulkExtractionResult> ExtractComponentBulkAsync(DynamicProxy<SqlComponent> component, IDatabaseSession session, string workingDirectory, bool asDelete, CancellationToken cancellationToken, IReadOnlyDictionary<string, EldeTia.Templates.IEldeTiaTemplate>? templateByDefinitionId = null)
	{
		try
		{
			_logger.LogDebug("ExtractComponentBulkAsync starting for component {Category}.{FileName}, AsDelete: {AsDelete}", component.ProxiedObject.Category, component.ProxiedObject.FileName, asDelete);

			_logger.LogDebug("Extracting component {Category}.{FileName}, AsDelete: {AsDelete}", component.ProxiedObject.Category, component.ProxiedObject.FileName, asDelete);

			var sqlComponent = component.ProxiedObject;

			_logger.LogDebug("Loaded component {Category}.{FileName}, AsDelete: {AsDelete}", component.ProxiedObject.Category, component.ProxiedObject.FileName, asDelete);


			// DefinitionId-key so the extraction strategy is resolved regardless of
			// whether the row is Clean / NewInDb / ChangedInDb.
			IEldeTiaTemplate? savedTemplate = null;
			if (templateByDefinitionId != null && !string.IsNullOrEmpty(sqlComponent.DefinitionId))
			{
				templateByDefinitionId.TryGetValue(sqlComponent.DefinitionId, out savedTemplate);
			}
            // Category-only fallback for non-query-hydrated rows.
            // Sets sqlComponent.DefinitionId from the template so downstream lookups
            // (e.g. extraction strategies) can use the canonical id instead of falling
            // back to an empty string.
			if (savedTemplate == null)
			{
				// Category matching here is case-sensitive, unlike the case-insensitive category
				// match used when finding lookups.
				var matching = this._templateService.GetTemplates()
					.OfType<DataTemplate>()
					.Where(t => t.Category != null &&
						t.Category.Equals(sqlComponent.Category, StringComparison.Ordinal))
					.Where(t => t.DynamicQueries.Count == 0 ||
						t.DynamicQueries.Any(q => q.StartsWith("select", StringComparison.OrdinalIgnoreCase)))
					.ToList();

				// A template with dynamic queries is preferred, and a query-less one is the
				// fallback. Within each group, template-service order decides.
				var match = matching
					.FirstOrDefault(t => t.DynamicQueries.Count > 0)
					?? matching.FirstOrDefault();

				if (match != null)
				{
					savedTemplate = match;
					if (string.IsNullOrEmpty(sqlComponent.DefinitionId) && match.ComponentId != null)
					{
						// The DefinitionId written here lives on the shared proxied object, so
						// later operations on the same row skip this fallback.
						sqlComponent.DefinitionId = match.ComponentId;
					}
				}
				else
				{
					_logger.LogWarning(
						"No template found for component {Id} (DefinitionId={DefId}); falling back to key-by-all",
						sqlComponent.Id, sqlComponent.DefinitionId ?? "(none)");
				}
			}

			// Cancellation check
			cancellationToken.ThrowIfCancellationRequested();

			// Run the extraction
			var result = await _scriptExtractionService.ExtractComponentToFileAsync(
				sqlComponent, session, workingDirectory, asDelete, savedTemplate, _logger, cancellationToken);

            return new BulkExtractionResult()
            {
                GeneratedScript = result.GeneratedScript,
                GeneratedScriptPath = result.GeneratedScriptPath,
                Success = result.Success,
                TemplateDeleteStatement = result.TemplateDeleteStatement,
                MessageText = result.MessageText
            };

		}
		catch (OperationCanceledException)
		{
			_logger.LogDebug("Script extraction cancelled for component {Component}", component.ProxiedObject.Id);
			throw; // Re-throw to propagate cancellation
		}
		catch (Exception ex)
		{
			// Any non-cancellation failure is logged and passed on to the caller, which counts it
			// as failed or handles a damaged definition.
			_logger.LogError(ex, "Failed to extract component {Component} for script creation", component.ProxiedObject.Id);
			throw;
		}
	}
#endif
	#endregion
}
