using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using EldeTia.Client.Events;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common.Extensions;
using DynamicData;
using DynamicData.Binding;
using Avalonia.Media;
using Avalonia.Threading;
using FluentResults;


namespace EldeTia.Client.ViewModels;

using System;
    using Avalonia.Controls;
    using Avalonia.Controls.Models.TreeDataGrid;
    using EldeTia.Client.Controls;
    using EldeTia.Client.Services;
    using EldeTia.Common.Interfaces;
    using EldeTia.Common.Services;
    using EldeTia.Common.Services.Interfaces;
    using EldeTia.Database.Services.Interfaces;
    using EldeTia.Foundation;
    using EldeTia.Foundation.Database.Interfaces;
    using EldeTia.Repository;
    using EldeTia.Repository.Model;
    using EldeTia.Templates.Services;
    using EldeTia.VersionControl.Interfaces;
    using Microsoft.Extensions.Logging;
    using ReactiveUI;

    public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider, 
        IHandle<DatabaseConnectionEvent>, IHandle<TemplateSavedEvent>, IHandle<VersionControl.VersionControl.VersionControlEvent>,
        IHandle<ActivitySessionChangedEvent>,
        IHandle<ComponentDraftChangedEvent>,
        IHandle<WorkspaceFileChangedEvent>,
        IHandle<ComponentsClonedEvent>,
        IHandle<ComponentsDiscardedEvent>
    {
        private IObservable<bool> CanCreateScript()
        {
            // Creating a script needs a selection and an open database session; the command
            // re-evaluates when either changes.
            return this.WhenAnyValue(x => x.SelectedItemsCount, x => x._databaseService.DatabaseSessionModel.CurrentDatabaseSession, (count, session) => count > 0 && session != null);
        }
        private IObservable<bool> CanOpenComponent()
        {
            return this.WhenAnyValue(x => x.SelectedItemsCount, (count) => count == 1);
        }
        private IObservable<bool> CanDeleteSelectedRows()
        {
            return this.WhenAnyValue(x => x.SelectedItemsCount, (count) => count > 0);
        }
        
        
        private IObservable<bool> CanAddOrRemoveFromBasket()
        {
            return this.WhenAnyValue(x => x.SelectedItemsCount, (count) => count > 0);
        }
        private IObservable<bool> CanApplyOrDiscardSelected()
        {
            return this.WhenAnyValue(x => x.SelectedDraftCount, (count) => count > 0);
        }

        private void UpdateSelectedDraftCount()
        {
            // A null source or selection counts as zero drafts.
            var selected = ComponentSource?.RowSelection?.SelectedItems
                .OfType<DynamicProxy<SqlComponent>>()
                .ToList() ?? [];
            SelectedDraftCount = selected.Count(c => c.GetProperty<bool>("HasDraft"));
        }

#if LEFT_OUT_REPEATED_MEMBER // repeats CopySelectedRowsAsync of ComponentViewModel.RemoteCompareAndCopy.cs, the fuller copy
        private async Task CopySelectedRowsAsync()
        {
            if (ComponentSource?.RowSelection == null)
            {
                _logger.LogWarning("Cannot copy rows - row selection is null");
                return;
            }

            var clipboard = TopLevel.GetTopLevel(WindowHelper.Instance.MainWindow)?.Clipboard;
            if (clipboard == null)
            {
                _logger.LogWarning("Cannot copy rows - Clipboard is not available");
                return;
            }

            var selectedIndices = ComponentSource.RowSelection.SelectedIndexes
                .Select(x => x.GetAt(0))
                .ToList();

            if (selectedIndices.Count == 0)
            {
                _logger.LogInformation("No rows selected for copy");
                return;
            }

            var names = new List<string>();
            foreach (var i in selectedIndices)
            {
                // Out-of-range indices are skipped, so a selection that outlived a reload copies
                // only the rows still present.
                if (i < 0 || i >= _componentSource.Count)
                    continue;
                var item = _componentSource[i];
                if (item == null)
                    continue;
                
                // Every copied line uses the current attribute, so three selected rows give three
                // lines of the form field, "value" joined by newline.
                string fieldName = GetAttributeNameForColumn(CurrentAttributeName);
                // A missing value is copied as an empty quoted string rather than dropping the
                // row.
                string value = item.GetProperty<string>(CurrentAttributeName) ?? "";
                names.Add($"{fieldName}, \"{value}\"");
            }

            string textToCopy = string.Join("\n", names);
            await clipboard.SetTextAsync(textToCopy);

            _logger.LogInformation("Successfully copied {Count} rows to clipboard", names.Count);
        }
#endif

#if LEFT_OUT_REPEATED_MEMBER // older form of DeleteComponentAsync of ComponentViewModel.DeleteAndExecute.cs, the fuller copy (DeleteSelectedRowsCommand runs that one)
        private async Task DeleteSelectedRowsAsync()
        {
            if (ComponentSource?.RowSelection == null)
            {
                _logger.LogWarning("Cannot delete rows - row selection is null");
                return;
            }

            var selectedIndices = ComponentSource.RowSelection.SelectedIndexes
                .Select(x => x.GetAt(0))
                .ToList();

            if (selectedIndices.Count == 0)
            {
                _logger.LogInformation("No rows selected for deletion");
                return;
            }

            var confirmResult = await MessageBoxHelper.ShowYesNoDialogAsync(
                        $"Are you sure you want to delete {selectedIndices.Count} component(s)?\n\nThis operation cannot be undone.","Delete Components", WindowHelper.Instance.MainWindow);

            if(confirmResult != MsBox.Avalonia.Enums.ButtonResult.Yes)
                return;

            try
            {
                // Both the busy-operation scope and IsBusy are set; IsBusy is reset on
                // success and after an exception.
                BeginBusyOperation();
                IsBusy = true;
                // Indices come from the selection and index _componentSource directly; unlike the
                // copy path they are not bounds-checked.
                var proxies = selectedIndices
                    .Select(i => _componentSource[i])
                    .Where(p => p != null)
                    .ToList();

                var deletedCount = 0;
                var events = new List<DataDeleteEvent>();
                foreach (var proxy in proxies)
                {
                    BusyMessage = $"Deleting component {proxy.ProxiedObject.Name}...";
                    // Each selected row becomes its own event, and all are published together in
                    // one wrapping DataDeleteEvent so subscribers get a single batch.
                    events.Add(new DataDeleteEvent(proxy));
                    deletedCount++;
                }
                // Publishing is the whole deletion here; the count logged below is the number of
                // events sent, not confirmed deletes.
                _eventAggregatorService.PublishOnCurrentThread(new DataDeleteEvent(events.ToArray()));
                IsBusy = false;
                _logger.LogInformation("Deleted {DeletedCount} component(s)", deletedCount);
            }
            catch (Exception ex)
            {
                IsBusy = false;
                _logger.LogError(ex, "Failed to delete selected rows");
            }
        }
#endif

        private void OpenSelectedComponent()
        {
            try
            {
                var selectedItems = ComponentSource?.RowSelection?.SelectedItems
                    .OfType<DynamicProxy<SqlComponent>>().ToList() ?? [];
                if (selectedItems.Count != 1)
                    return;

                var proxy = selectedItems[0];
                if (proxy == null)
                    return;

                // The path is the project directory plus "components" plus the component's
                // relative file name; if the file is missing the editor is not opened.
                var filePath = Path.Combine(_workspaceService.RequireCurrent.ProjectDirectory.FullName, "components", proxy.ProxiedObject.RelativeFileName);
                _logger.LogInformation("Opening component {Name}", proxy.ProxiedObject.RelativeFileName);
                if (!File.Exists(filePath))
                {
                    _logger.LogWarning("Cannot open component file - file does not exist: {FilePath}", filePath);
                    return;
                }

                _eventAggregatorService.PublishOnCurrentThread(new OpenSqlEditorEvent(proxy, filePath)); 
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open component file");
            }
        }

        #region Component Selection by FileName

        /// <summary>
        /// Selects and scrolls to a component by its FileName.
        /// Called after ActiveItem is set via the tab navigation event.
        /// </summary>
        public void SelectComponentByFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            // Component data not yet loaded — store for later resolution
            if (!IsInitialized || _componentSource.Count == 0)
            {
                _pendingSelectionFileName = fileName;
                _logger.LogDebug("Deferred selection of '{FileName}' until data is loaded", fileName);
                return;
            }

            ApplySelectionByFileName(fileName);
        }

        private void RestoreSelectionByIds(IReadOnlySet<string> ids)
        {
            // An empty id set leaves the current selection untouched rather than clearing it.
            if (ids.Count == 0 || ComponentSource?.RowSelection == null || _componentSource.Count == 0)
            {
                return;
            }

            for (var i = 0; i < _componentSource.Count; i++)
            {
                // Rows are added to the selection without clearing it first, so existing
                // selections are kept alongside the restored ones.
                if (ids.Contains(_componentSource[i].ProxiedObject.Id))
                {
                    ComponentSource.RowSelection.Select(i);
                }
            }
        }

        private void ApplySelectionByFileName(string fileName)
        {
            if (ComponentSource?.RowSelection == null || string.IsNullOrEmpty(fileName))
            {
                return;
            }

            for (var i = 0; i < _componentSource.Count; i++)
            {
                // The match ignores case and stops at the first hit, so among duplicate file names
                // only the first row is selected.
                if (string.Equals(_componentSource[i].ProxiedObject.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    // The selection is cleared only once a match is found, so an unknown name
                    // leaves the previous selection in place.
                    ComponentSource.RowSelection.Clear();
                    ComponentSource.RowSelection.Select(i);
                    // The count and selection service are set by hand to match the single selected
                    // row.
                    SelectedItemsCount = 1;
                    _selectionStateService.UpdateSelection(1, _componentSource.Count);
                    _logger.LogDebug("Selected component '{FileName}' at index {Index}", fileName, i);
                    ScrollToRowRequested?.Invoke(i);
                    return;
                }
            }

            _logger.LogWarning("Component '{FileName}' not found in source for selection", fileName);
        }

        /// <summary>
        /// Applies pending selection after data load completes.
        /// </summary>
        private void ApplySelectionWhenDataReady(string fileName)
        {
            if (_componentSource.Count > 0)
            {
                // Background priority lets the grid finish binding the loaded rows before the row
                // is selected and scrolled to.
                Dispatcher.UIThread.Post(() => ApplySelectionByFileName(fileName), DispatcherPriority.Background);
                return;
            }

            // Data not yet loaded - subscribe to collection change
            System.Collections.Specialized.NotifyCollectionChangedEventHandler? handler = null;
            // The handler detaches itself on the first change that leaves rows in the source, so
            // the selection is applied once.
            handler = (_, _) =>
            {
                if (_componentSource.Count > 0)
                {
                    ((System.Collections.Specialized.INotifyCollectionChanged)_componentSource).CollectionChanged -= handler;
                    ApplySelectionByFileName(fileName);
                }
            };
            ((System.Collections.Specialized.INotifyCollectionChanged)_componentSource).CollectionChanged += handler;
        }

        #endregion
        private async Task RefreshAsync()
        {
            // WaitAsync(0) returns at once instead of queuing, so a refresh that overlaps a
            // running load is dropped rather than run twice; the release in finally is reached
            // only when the gate was acquired here.
            if (!await _loadGate.WaitAsync(0))
            {
                _logger.LogInformation(
                    "Refresh skipped for category '{Category}' — another load is in progress", Title);
                return;
            }

            try
            {
                _logger.LogInformation("Refreshing components for category '{Category}'", Title);
                IsBusy = true;
                BusyMessage = "Refreshing components...";

                try
                {
                    var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
                    if (session != null)
                    {
                        // Clearing the schema cache makes LoadDataAsync read fresh database state;
                        // a failure here is logged and the refresh still loads.
                        _databaseModelService.ClearCache(session.GetConnection());
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to clear schema cache before refresh");
                }

                await LoadDataAsync();
                // Filters are reapplied after loading because the reload can change each row's
                // status values.
                _basketFilter?.Refresh();
                _databaseStatusFilter?.Refresh();
                _workspaceStatusFilter?.Refresh();
                _versionStatusFilter?.Refresh();
                IsBusy = false;
                // Version status is updated after IsBusy is cleared, and only on a successful
                // load.
                UpdateVersionControlStatus();
                _logger.LogInformation("Refresh completed for category '{Category}'", Title);
            }
            catch (Exception ex)
            {
                IsBusy = false;
                _logger.LogError(ex, "Error refreshing components for category '{Category}'", Title);
                // Load errors reach the user as a dialog; the gate is still released in finally.
                var errorDialog = MessageBoxHelper.GetErrorMessageBox("Refresh Failed",
                    "An error occurred while refreshing:\n\n" + ex.Message);
                await errorDialog.ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
            finally
            {
                _loadGate.Release();
            }
        }

        public override async Task Initialize()
        {
            _logger.LogInformation("Initializing ComponentViewModel for category '{Category}'", _category);
            
#if LEFT_OUT_REPEATED_MEMBER // older filter set-up; the constructor in ComponentViewModel.Constructor.cs creates the filters, the current copy
            // Create DatabaseStatusFilter service
            var databaseStatusOptions = MenuItemsFactory.GetDatabaseStatusFilterOptions();
            // Each filter is keyed by Title, so filter state is stored per category tab; filters
            // are created before loading because the load relies on the columns being defined.
            _databaseStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
                _componentSource,
                "Database Status",
                "DatabaseStatus",
                databaseStatusOptions,
                partitionKey: Title,
                stringValueNormalizer: MapDatabaseStatusToDisplayText);
            
            // Create WorkspaceStatusFilter service
            var workspaceStatusOptions = MenuItemsFactory.GetWorkspaceStatusFilterOptions();
            _workspaceStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
                _componentSource,
                "Workspace Status",
                "WorkspaceStatus",
                workspaceStatusOptions,
                partitionKey: Title,
                stringValueNormalizer: MapWorkspaceStatusToDisplayText);
            
            // Create VersionStatusFilter service
            var versionStatusOptions = MenuItemsFactory.GetVersionStatusFilterOptions();
            _versionStatusFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
                _componentSource,
                "Version Status",
                "VersionStatus",
                versionStatusOptions,
                partitionKey: Title,
                stringValueNormalizer: MapVersionStatusToDisplayText);
            
            // Create BasketFilter service
            var basketStatusOptions = MenuItemsFactory.GetBasketStatusFilterOptions();
            _basketFilter = new TreeDataGridColumnFilterService<DynamicProxy<SqlComponent>>(
                _componentSource,
                "Basket Status",
                "BasketStatus",
                basketStatusOptions,
                partitionKey: Title,
                stringValueNormalizer: MapBasketStatusToDisplayText);
            
            // Register basket filter with service for cross-tab refresh notifications
            _basketService.RegisterBasketFilter(_basketFilter);
            
#endif
            // Now load data after columns are defined
            await LoadComponentsAsync();

#if LEFT_OUT_REPEATED_MEMBER // goes with the older filter set-up above
            // Restore filter state after data is loaded
            _databaseStatusFilter?.RestoreState();
            _workspaceStatusFilter?.RestoreState();
            _versionStatusFilter?.RestoreState();
            _basketFilter?.RestoreState();

#endif

            _logger.LogInformation("ComponentViewModel initialized for category '{Category}'", _category);
            await base.Initialize();
        }

        private static string MapVersionStatusToDisplayText(string statusValue)
        {
            // Map enum value names to user-friendly UPPERCASE display text
            return statusValue switch
            {
                "ModifiedInWorkdir" => "MODIFIED",
                "ModifiedInIndex" => "STAGED",
                "NewInWorkdir" => "UNTRACKED",
                "NewInIndex" => "ADDED",
                "DeletedFromWorkdir" => "DELETED",
                "DeletedFromIndex" => "REMOVED",
                "RenamedInWorkdir" => "RENAMED",
                "RenamedInIndex" => "RENAMED (Staged)",
                "TypeChangeInWorkdir" => "TYPE CHANGED",
                "TypeChangeInIndex" => "TYPE CHANGED (Staged)",
                "Unaltered" => "CLEAN",
                "Conflicted" => "CONFLICT",
                _ => statusValue.ToUpperInvariant()
            };
        }

        private static string MapDatabaseStatusToDisplayText(string statusValue)
        {
            // Map enum value names to user-friendly UPPERCASE display text
            return statusValue switch
            {
                "Clean" => "AVAILABLE",
                "NotFound" => "NOT FOUND",
                "Unknown" => "UNKNOWN",
                "Error" => "⚠️ ERROR",
                "Excluded" => "EXCLUDED",
                _ => statusValue.ToUpperInvariant()
            };
        }

        private static string MapWorkspaceStatusToDisplayText(string statusValue)
        {
            // Map enum value names to user-friendly UPPERCASE display text
            return statusValue switch
            {
                "Clean" => "EXISTS",
                "NotFound" => "NOT FOUND",
                "Draft" => "DRAFT",
                "Excluded" => "EXCLUDED",
                _ => statusValue.ToUpperInvariant()
            };
        }

        private static string MapBasketStatusToDisplayText(string statusValue)
        {
            // Map enum value names to user-friendly UPPERCASE display text
            return statusValue switch
            {
                "InBasket" => "IN BASKET",
                "NotInBasket" => "NOT IN BASKET",
                _ => statusValue.ToUpperInvariant()
            };
        }

        private static string MapStatusIndicatorToDisplayText(string statusValue)
        {
            // Map enum value names to user-friendly display text with icons
            return statusValue switch
            {
                "Error" => "❌ Error",
                "Warning" => "⚠️ Warning",
                "None" => "✓ OK",
                _ => statusValue
            };
        }

        /// <summary>
        /// Called when CurrentVersionControlSession is created (after initialization or session switch).
        /// At that point we can safely check IsValid.
        /// </summary>
        private void OnVcsSessionModelPropertyChanged(object? sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_isDisposed) return;
            
            // Only a change of the current session matters; other property changes on the session
            // model are ignored.
            if (e.PropertyName != nameof(IVersionControlSessionService.CurrentVersionControlSession))
            {
                return;
            }
            
            var session = _versionControlSessionService?.CurrentVersionControlSession;
            // Nothing changes for a null or invalid session, so the earlier Git/TFS flags stay as
            // they were.
            if (session != null && session.IsValid)
            {
                HasVersionControl = true;
                // Any system other than TFS counts as Git, so exactly one of the two flags is
                // true.
                IsGitSession = session.VersionControlSystem != Foundation.VersionControlSystem.Tfs;
                IsTfsSession = session.VersionControlSystem == Foundation.VersionControlSystem.Tfs;
                UpdateVersionControlStatus();
            }
        }

        /// <summary>
        /// Handles VCS operation lifecycle events. BranchChanging suppresses file watching
        /// and starts optimistic UI updates. BranchChanged resumes watching and reconciles.
        /// </summary>
        public void Handle(VersionControl.VersionControl.VersionControlEvent message)
        {
            var handleSw = System.Diagnostics.Stopwatch.StartNew();

            if (IsBasketMode)
            {
                // In basket mode only completed operations refresh status; BranchChanging and
                // CheckingOutChange are ignored here, so no snapshot, file-watch suppression or
                // reconciliation happens in this mode.
                if (message.EventType == Foundation.VersionControlEventType.BranchChanged
                    || message.EventType == Foundation.VersionControlEventType.CheckedOutChange
                    || message.EventType == Foundation.VersionControlEventType.CheckedIn
                    || message.EventType == Foundation.VersionControlEventType.Committed)
                {
                    UpdateVersionControlStatus();
                }
                return;
            }

            switch (message.EventType)
            {
                case Foundation.VersionControlEventType.CheckedIn:
                    _logger.LogInformation("[CheckIn] Refreshing VCS status for '{Category}' after check-in", Title);
                    UpdateVersionControlStatus();
                    break;

                case Foundation.VersionControlEventType.Committed:
                    _logger.LogInformation("[Commit] Refreshing VCS status for '{Category}' after Git commit", Title);
                    UpdateVersionControlStatus();
                    break;

                case Foundation.VersionControlEventType.BranchChanging:
                case Foundation.VersionControlEventType.CheckingOutChange:
                    // Hashes are taken before the switch rewrites files, so reconciliation can
                    // tell which templates the switch changed.
                    _branchSwitchInProgress = true;
                    SnapshotTemplateHashes();
                    // File watching is suppressed while the working tree is rewritten, and resumed
                    // on BranchChanged or CheckedOutChange.
                    SuppressFileWatching();
                    _logger.LogInformation(
                        "[BranchSwitch] BranchChanging handled for '{Category}' in {Elapsed}ms",
                        Title, handleSw.ElapsedMilliseconds);
                    break;

                case Foundation.VersionControlEventType.BranchChanged:
                case Foundation.VersionControlEventType.CheckedOutChange:
                    // Watching resumes before the failure check so a failed checkout never leaves
                    // it suppressed.
                    ResumeFileWatching();

                    // Checkout failed: operation sent but never confirmed — skip reconciliation
                    // to avoid misinterpreting unchanged state as undo
                    if (string.Equals(message.Context, "CheckoutFailed", StringComparison.Ordinal))
                    {
                        // On failure the in-progress flag and snapshot are reset so the next
                        // switch starts from a fresh snapshot.
                        _branchSwitchInProgress = false;
                        _preSwitchTemplateHashes = null;
                        _logger.LogWarning(
                            "[BranchSwitch] Checkout failed for '{Category}' — skipping reconciliation, cleanup only in {Elapsed}ms",
                            Title, handleSw.ElapsedMilliseconds);
                        break;
                    }

                    _logger.LogInformation(
                        "[BranchSwitch] BranchChanged handled for '{Category}' in {Elapsed}ms — starting reconciliation",
                        Title, handleSw.ElapsedMilliseconds);
                    // Reconciliation runs without being awaited, so this handler returns at once;
                    // its errors do not reach the publisher.
                    ReconcileAfterBranchChangeAsync();
                    break;
            }
        }

        /// <summary>
        /// Snapshots content hashes of all templates for this category before a branch switch.
        /// </summary>
        private void SnapshotTemplateHashes()
        {
            // Keys ignore case, so the same file path written with different casing maps to one
            // entry.
            _preSwitchTemplateHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var templates = _templateService.GetTemplatesByCategory(_category);
                foreach (var template in templates)
                {
                    var path = template.FullFileName;
                    // Templates with no path or no file on disk get no hash entry.
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        continue;
                    }

                    _preSwitchTemplateHashes[path] = ComputeFileHash(path);
                }
            }
            catch (Exception ex)
            {
                // A failure keeps the hashes gathered so far, so the snapshot may be partial
                // rather than null.
                _logger.LogWarning(ex, "Failed to snapshot template hashes for category '{Category}'", _category);
            }
        }


        protected override void Dispose(bool disposing)
        {
            // The flag is set first so handlers such as OnVcsSessionModelPropertyChanged that fire
            // during teardown return early instead of updating a view model being disposed.
            _isDisposed = true;
            // The debounce token is cancelled, disposed and nulled under the same lock that guards
            // it, so a concurrent debounce cannot pick up a disposed source.
            lock (_vcsDebounceLock)
            {
                _vcsDebounceCts?.Cancel();
                _vcsDebounceCts?.Dispose();
                _vcsDebounceCts = null;
            }
            _eventAggregatorService.Unsubscribe(this);

            _basketService.DatabaseStatusUpdated -= OnBasketDatabaseStatusUpdated;
            _basketService.ComponentMetadataUpdated -= OnComponentMetadataUpdated;
            _versionControlSessionService.VersionControlSessionModel.PropertyChanged -= OnVcsSessionModelPropertyChanged;
            _templateService.TemplateReloaded -= OnTemplateReloadedFromFileSystem;
            EndBusyOperation();
            _basketSearchCts?.Cancel();
            _basketSearchCts?.Dispose();
            _basketSearchCts = null;

            // When PrepareForClose already ran, the disposables were disposed and cleared on the
            // UI thread, so this pass skips them and never touches Avalonia objects from a
            // background thread.
            if (!_isPreparedForClose)
            {
                foreach (var d in _disposables)
                {
                    d.Dispose();
                }
                _disposables.Clear();
            }

            _sourceCache.Dispose();
            _loadGate.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Prepares for safe cleanup on a background thread — clears references to
        /// Avalonia objects so disposal never crosses the UI/background boundary.
        /// </summary>
        public void PrepareForClose()
        {
            // Repeat calls return here, so the disposables are disposed only once even if close is
            // requested more than once.
            if (_isPreparedForClose)
            {
                return;
            }

            _isPreparedForClose = true;
            // Marks the view model as disposed ahead of Dispose so late session or event callbacks
            // stop acting on the emptied source.
            _isDisposed = true;

            // Clear Avalonia references on the UI thread
            var emptySource = new ReadOnlyObservableCollection<DynamicProxy<SqlComponent>>(
                new ObservableCollection<DynamicProxy<SqlComponent>>());
            // Swapping in a source over an empty collection lets the grid drop its rows before the
            // cache is cleared, so clearing raises no per-row updates into a bound grid.
            ComponentSource = new FlatTreeDataGridSource<DynamicProxy<SqlComponent>>(emptySource);
            this.RaisePropertyChanged(nameof(ComponentSource));

            // Clearing before disposal empties the rows while still on the UI thread; the cache
            // itself is disposed later in Dispose.
            _sourceCache.Clear();

            foreach (var d in _disposables)
            {
                d.Dispose();
            }
            _disposables.Clear();
        }
    }
