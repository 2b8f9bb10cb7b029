/*
 * Handles the deployment document's persistence and per-item actions. It opens a stored script
 * version in a read-only tab and lets the user pick a version from history. It also disposes the
 * tab's resources and saves or loads the item list as XML, either to a file or as a task-tracker
 * work item attachment. Where the document lives is kept in three fields, _documentFilePath,
 * _documentTaskId and _documentTaskSystem. SaveAsync picks its target from those fields, and Save
 * As, export, load and the silent saves rewrite them together with Title and ToolTipText. Both
 * save targets serialize the same DeployFile built from OrderedItems and the current branch.
 * Loading clears OrderedItems, rebuilds the proxies, validates versions and then resets undo, redo
 * and IsDirty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.VersionControl.VersionControl;
using EldeTia.VersionControl.VersionControl.Interfaces;
using DynamicData;
using DynamicData.Binding;
using FluentResults;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.ViewModels
{
    /// <summary>
    /// ViewModel for deployment tab content
    /// </summary>
    public partial class DeploymentViewModel : TabControlViewModelBase, ISelectionProvider
    {
        /// <summary>
        /// Extracts the selected item's script from version control into a temp file and opens it
        /// in a read-only SQL viewer tab. The pinned Version is tried first and LatestVersion is
        /// the fallback.
        /// </summary>
        private async Task OpenScriptAsync()
        {
            if (SelectedItem == null)
            {
                return;
            }

            // The underlying item is unwrapped from its proxy once, so later reads in this method
            // do not go through SelectedItem again.
            var item = SelectedItem.ProxiedObject;
            var vcs = _versionControlSessionService.CurrentVersionControlSession;
            // Without a valid session there is nothing to extract from, so this returns silently;
            // a missing path, by contrast, is logged.
            if (vcs == null || !vcs.IsValid)
            {
                return;
            }
            if (string.IsNullOrEmpty(item.Path))
            {
                _logger.LogWarning("Open Script: deployment item has no path");
                return;
            }

            // The order of candidates decides the fallback: pinned first, latest second.
            // LatestVersion is added only when it differs from Version ignoring case. For example,
            // Version "abc" with LatestVersion "ABC" gives a single attempt.
            var candidates = new List<(string version, bool isPinned)>();
            if (!string.IsNullOrEmpty(item.Version))
            {
                candidates.Add((item.Version, true));
            }
            if (!string.IsNullOrEmpty(item.LatestVersion)
                && !string.Equals(item.LatestVersion, item.Version, StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add((item.LatestVersion, false));
            }

            // With neither version recorded there is nothing to extract, so this only logs a
            // warning and returns.
            if (candidates.Count == 0)
            {
                _logger.LogWarning("Open Script: no version recorded for {Path}", item.Path);
                return;
            }

            string? tempFilePath = null;
            string usedVersion = string.Empty;
            bool usedPinned = false;
            Exception? lastException = null;

            // The loop stops at the first candidate whose extraction returns a path that exists on
            // disk. An empty result or a missing file moves on to the next candidate, and so does
            // an exception, which is remembered in lastException.
            foreach (var (version, isPinned) in candidates)
            {
                try
                {
                    tempFilePath = await ExtractVersionToTempAsync(version, item.Path, CancellationToken.None);
                    if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
                    {
                        usedVersion = version;
                        usedPinned = isPinned;
                        break;
                    }
                    // This reset keeps a non-existent path from this attempt from being taken as a
                    // success after the loop.
                    tempFilePath = null;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    _logger.LogWarning(
                        "Open Script: could not extract {Version} for {Path}: {Reason}",
                        version, item.Path, ex.Message);
                    tempFilePath = null;
                }
            }

            // Every candidate failed. lastException stays null when extraction only returned no
            // file, and then the message names the VCS instead of an exception text.
            if (string.IsNullOrEmpty(tempFilePath) || !File.Exists(tempFilePath))
            {
                _logger.LogError(lastException, "Failed to open script for {Path}", item.Path);
                var reason = lastException?.Message
                             ?? $"Could not retrieve '{item.Path}' from {vcs.VersionControlSystem}.";
                await EldeTia.Client.Utils.MessageBoxHelper.GetErrorMessageBox("Open Script", reason)
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            var filename = Path.GetFileName(item.Path) ?? string.Empty;
            // For every VCS except Tfs, a version longer than seven characters is cut to its first
            // seven for the tab title; Tfs versions are shown in full. For example, "1a2b3c4d5e"
            // becomes "1a2b3c4".
            var displayVersion = vcs.VersionControlSystem != EldeTia.Foundation.VersionControlSystem.Tfs && usedVersion.Length > 7
                ? usedVersion[..7]
                : usedVersion;

            // The "(latest)" suffix marks a tab opened from LatestVersion rather than from the
            // pinned Version.
            var tabName = usedPinned
                ? $"{filename} @{displayVersion}"
                : $"{filename} @{displayVersion} (latest)";

            // The viewer gets the temp file path, so the tab shows the extracted copy and not a
            // workspace file.
            var vm = _viewModelFactory.CreateViewModel<ReadOnlySqlViewerViewModel>(tempFilePath, tabName, "DatabaseScript");
            // The event is published inside a UI-thread dispatch, so the subscribers that add the
            // tab run on the Avalonia UI thread.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                _eventAggregatorService.PublishOnCurrentThread(
                    new EldeTia.Client.Events.OpenTabViewModelEvent(vm));
            });
        }

        /// <summary>
        /// Shows the modal history dialog for the selected item's path. Choosing a version there
        /// writes that commit back into the item.
        /// </summary>
        private async Task ViewHistoryAsync()
        {
            if (SelectedItem == null)
            {
                return;
            }

            var item = SelectedItem.ProxiedObject;
            // The proxy is captured here so the callback updates the item that was selected when
            // the dialog opened, even if the selection changes while the dialog is open.
            var selectedProxy = SelectedItem;
            var vcs = _versionControlSessionService.CurrentVersionControlSession;
            if (vcs == null || !vcs.IsValid)
            {
                return;
            }

            try
            {
                var filePath = item.Path ?? string.Empty;

                // Create the history view model with callback
                var historyViewModel = _viewModelFactory.CreateVersionControlHistoryViewModel(filePath);
                // Each property is written on the underlying item and then announced through the
                // proxy, so cells bound to the proxy refresh.
                historyViewModel.OnReplaceVersion = async (vcsItem) =>
                {
                    selectedProxy.ProxiedObject.Version = vcsItem.CommitId;
                    selectedProxy.RaisePropertyChanged(nameof(item.Version));

                    selectedProxy.ProxiedObject.CheckinDateTime = vcsItem.CheckinDateTime;
                    selectedProxy.RaisePropertyChanged(nameof(item.CheckinDateTime));

                    // IsLatestVersion is recomputed only when a latest version is known; otherwise
                    // it keeps its previous value.
                    if (!string.IsNullOrWhiteSpace(selectedProxy.ProxiedObject.LatestVersion))
                    {
                        selectedProxy.ProxiedObject.IsLatestVersion = VersionsMatch(selectedProxy.ProxiedObject.Version, selectedProxy.ProxiedObject.LatestVersion);
                        selectedProxy.RaisePropertyChanged(nameof(item.IsLatestVersion));
                    }

                    // An empty commit id marks the item UNKNOWN, and any other id marks it VALID.
                    selectedProxy.ProxiedObject.ValidStatus = string.IsNullOrEmpty(vcsItem.CommitId) ? ValidStatus.UNKNOWN : ValidStatus.VALID;
                    selectedProxy.RaisePropertyChanged(nameof(item.ValidStatus));

                    // Clearing the dismissed flag before UpdateValidationBanner lets the banner
                    // reappear for the changed item. The cache refresh pushes the edits to the
                    // grid.
                    IsDirty = true;
                    _validationBannerDismissed = false;
                    UpdateValidationBanner();
                    RefreshSourceCache();
                };

                // Create the view and dialog window
                var historyView = new Views.VersionControlHistoryView
                {
                    DataContext = historyViewModel
                };

                // Initialize the history
                await historyViewModel.Initialize();

                // Show the dialog
                await historyView.ShowDialog(WindowHelper.Instance.MainWindow!);
            }
            catch (Exception ex)
            {
                // Failures while creating, initializing or showing the dialog are only logged; the
                // user sees no message.
                _logger.LogError(ex, "ViewHistory error for {Path}", item.Path);
            }
        }

        /// <summary>
        /// On disposal this stops branch sync, deletes both temp directories, unhooks the selection
        /// handler, disposes the collected subscriptions and the source cache, and then calls the
        /// base.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopBranchSync();
                CleanupSnapshotTempDirectory();
                CleanupTempDirectory();
                if (DeploymentSource?.RowSelection != null)
                {
                    // The handler is removed only when a row selection exists, and removing it
                    // drops the selection's reference to this view model.
                    DeploymentSource.RowSelection.SelectionChanged -= OnSelectionChanged;
                }

                foreach (var disposable in _disposables)
                {
                    disposable.Dispose();
                }
                // Clearing the list keeps a second Dispose call from disposing the same
                // subscriptions again.
                _disposables.Clear();
                _sourceCache.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates a DeployFile from the current deployment state
        /// </summary>
        private async Task<DeployFile> CreateDeployFileAsync(CancellationToken ct)
        {
            // VcsType and WorkingBranch are filled only with a valid session; otherwise they keep
            // the DeployFile defaults. VcsType is the lowercased enum name, so Tfs is written as
            // "tfs", which is what the load methods compare against.
            var deployment = new DeployFile();
            var vcs = _versionControlSessionService.CurrentVersionControlSession;
            if (vcs != null && vcs.IsValid)
            {
                deployment.VcsType = vcs.VersionControlSystem.ToString().ToLower();
                var branch = await vcs.GetCurrentBranch(ct);
                if (branch != null)
                {
                    deployment.WorkingBranch = branch.BranchName;
                }
            }
            // Items are written in OrderedItems order and unwrapped from their proxies, so the
            // saved file keeps the deployment sequence.
            deployment.DeploymentItems = OrderedItems.Select(d => d.ProxiedObject).ToList();
            return deployment;
        }

        /// <summary>
        /// Smart save - saves to existing source or prompts for a new one
        /// </summary>
        public override async Task<bool> SaveAsync()
        {
            // Target precedence: a task (needing both id and system), then a known file path, and
            // otherwise the Save As picker. Errors from any branch end in one error dialog.
            try
            {
                if (!string.IsNullOrEmpty(_documentTaskId) && !string.IsNullOrEmpty(_documentTaskSystem))
                {
                    await SaveToTaskAsync(_documentTaskId);
                }
                else if (!string.IsNullOrEmpty(_documentFilePath))
                {
                    await SaveToFileAsync(_documentFilePath);
                }
                else
                {
                    await SaveAsAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving deployment");
                await EldeTia.Client.Utils.MessageBoxHelper.GetErrorMessageBox("Save Failed", ex.Message)
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
            // The result reflects IsDirty rather than whether a write happened. A dismissed
            // picker, a cancellation or a failed write leaves a dirty document dirty, and the
            // method returns false.
            return !IsDirty;
        }

        /// <summary>
        /// Save As - always shows the file picker dialog
        /// </summary>
        private async Task SaveAsAsync()
        {
            // Always asks for a location. On success it rebinds the document to the chosen file
            // and drops any task binding.
            try
            {
                var mainWindow = WindowHelper.Instance.MainWindow;
                if (mainWindow == null)
                {
                    return;
                }
                var storageProvider = mainWindow.StorageProvider;
                // An empty project directory means no suggested start folder is passed to the
                // picker.
                var projectDirectory = _workspaceService.Current?.ProjectDirectory?.FullName ?? string.Empty;

                var file = await storageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title = "Save Deployment File",
                    FileTypeChoices =
                    [
                        new Avalonia.Platform.Storage.FilePickerFileType("XML Files") { Patterns = ["*.xml"] },
                            new Avalonia.Platform.Storage.FilePickerFileType("All Files") { Patterns = ["*.*"] }
                    ],
                    SuggestedFileName = "deployment.xml",
                    SuggestedStartLocation = !string.IsNullOrEmpty(projectDirectory)
                        ? await storageProvider.TryGetFolderFromPathAsync(projectDirectory)
                        : null
                });

                // The picker returns null when the user dismisses it, and the document state stays
                // unchanged.
                if (file == null)
                {
                    return;
                }

                // LocalPath turns the picked file's URI into a filesystem path.
                var filePath = file.Path.LocalPath;
                await SaveToFileAsync(filePath);

                // Update document state after successful save
                _documentFilePath = filePath;
                // The task binding is cleared so that later plain saves go to this file. This
                // state is rewritten only after SaveToFileAsync returns without throwing.
                _documentTaskId = null;
                _documentTaskSystem = null;
                Title = Path.GetFileName(filePath);
                ToolTipText = filePath;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Save As");
                await EldeTia.Client.Utils.MessageBoxHelper.GetErrorMessageBox("Save As Failed", ex.Message)
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
        }

        /// <summary>
        /// Saves the deployment to a file path (XML)
        /// </summary>
        private async Task SaveToFileAsync(string filePath)
        {
            // The busy operation supplies the cancellation token, and EndBusyOperation in the
            // finally block releases the busy state on every exit.
            var ct = BeginBusyOperation("Saving deployment...");
            try
            {
                var deployment = await CreateDeployFileAsync(ct);
                // The XML is written synchronously, after the awaited branch lookup in
                // CreateDeployFileAsync.
                DeployFileLoader.SerializeToXml(deployment, filePath);
                _logger.LogInformation("Saved deployment to {FilePath}", filePath);

                _recentlyUsedDeployFileService.AddItem(new RecentlyUsedItem(
                    Path.GetFileName(filePath), filePath, DateTime.Now));

                // IsDirty is cleared only after the write succeeds. Exceptions other than
                // cancellation propagate to the caller, which shows the error.
                IsDirty = false;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Save cancelled by user");
                // A cancelled save returns before the confirmation box and leaves IsDirty as it
                // was.
                return;
            }
            finally
            {
                EndBusyOperation();
            }

            // The confirmation appears only after the busy state has ended.
            await EldeTia.Client.Utils.MessageBoxHelper.GetInformationMessageBox("Save", "Deployment saved to " + Path.GetFileName(filePath))
                .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }

        /// <summary>
        /// Saves the deployment to a task tracking work item (Jira/Azure DevOps)
        /// </summary>
        private async Task SaveToTaskAsync(string taskId)
        {
            // Uploads the serialized deployment as an attachment on the given work item. It does
            // not change the document binding; the callers do that.
            var session = _activityService.ActivitySession;

            if (session == null)
            {
                await EldeTia.Client.Utils.MessageBoxHelper.GetWarningMessageBox(
                    "Save to Task",
                    "No task tracking session connected.")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            var ct = BeginBusyOperation($"Saving to {session.TaskTrackingLabel} '{taskId}'...");
            try
            {
                var deployment = await CreateDeployFileAsync(ct);
                var xmlContent = DeployFileLoader.SerializeToXmlString(deployment);
                // The attachment is always named "deployment.xml", with the given description.
                await session.SetWorkItemAttachmentContent(taskId, "deployment.xml", xmlContent, "EldeTia Deployment File");
                _logger.LogInformation("Saved deployment to {System} '{TaskId}'", session.TaskTrackingLabel, taskId);

                _recentlyUsedDeployFileService.AddItem(new RecentlyUsedItem(
                    session.TaskTrackingLabel + " " + taskId,
                    $"task://{session.ActivityVendor}/{taskId}",
                    DateTime.Now));

                IsDirty = false;

                // Unlike the file save, this confirmation runs inside the try block, so the busy
                // state stays on until the dialog closes.
                await EldeTia.Client.Utils.MessageBoxHelper.GetInformationMessageBox(
                    "Export Successful",
                    $"Exported to {session.TaskTrackingLabel} '{taskId}'")
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Save to task cancelled by user");
                return;
            }
            finally
            {
                EndBusyOperation();
            }
        }

        /// <summary>
        /// Silently saves the deployment to a file path without showing dialogs.
        /// Used during shutdown to ensure unsaved changes are persisted.
        /// </summary>
        public async Task SaveToFileSilentAsync(string filePath, CancellationToken ct = default)
        {
            // Has no busy operation and no dialogs, so any exception, including cancellation,
            // propagates to the caller. On success the document is rebound to this file.
            var deployment = await CreateDeployFileAsync(ct);
            DeployFileLoader.SerializeToXml(deployment, filePath);
            _logger.LogInformation("Silently saved deployment to {FilePath}", filePath);

            _recentlyUsedDeployFileService.AddItem(new RecentlyUsedItem(
                Path.GetFileName(filePath), filePath, DateTime.Now));

            _documentFilePath = filePath;
            _documentTaskId = null;
            _documentTaskSystem = null;
            Title = Path.GetFileName(filePath);
            ToolTipText = filePath;
            IsDirty = false;
        }

        /// <summary>
        /// Silently saves the deployment to a task tracking system without showing dialogs.
        /// Used during shutdown to ensure unsaved changes are persisted.
        /// </summary>
        public async Task SaveToTaskSilentAsync(string taskId, IActivitySession? session = null, CancellationToken ct = default)
        {
            // A session supplied by the caller takes precedence over the service's current
            // session.
            session ??= _activityService.ActivitySession;
            if (session == null)
            {
                _logger.LogWarning("Cannot save to task silently — no task tracking session");
                return;
            }

            var deployment = await CreateDeployFileAsync(ct);
            var xmlContent = DeployFileLoader.SerializeToXmlString(deployment);
            await session.SetWorkItemAttachmentContent(taskId, "deployment.xml", xmlContent, "EldeTia Deployment File");
            _logger.LogInformation("Silently saved deployment to {System} '{TaskId}'", session.TaskTrackingLabel, taskId);

            _recentlyUsedDeployFileService.AddItem(new RecentlyUsedItem(
                session.TaskTrackingLabel + " " + taskId,
                $"task://{session.ActivityVendor}/{taskId}",
                DateTime.Now));

            // The vendor name is stored as the task system, so a later SaveAsync sees both fields
            // set and saves to this task.
            _documentTaskId = taskId;
            _documentTaskSystem = session.ActivityVendor.ToString();
            _documentFilePath = null;
            Title = taskId;
            ToolTipText = session.TaskTrackingLabel + " " + taskId;
            IsDirty = false;
        }

        /// <summary>
        /// Saves the deployment to a task tracking system (prompts for task ID)
        /// </summary>
        private async Task SaveAsExportAsync()
        {
            // Asks for a task id and uploads the deployment to it. On success the tab becomes
            // bound to that task.
            try
            {
                var session = _activityService.ActivitySession;

                if (session == null)
                {
                    await EldeTia.Client.Utils.MessageBoxHelper.GetWarningMessageBox(
                        "Export to Task",
                        "No task tracking session connected. Please connect to Jira or Azure DevOps first.")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    return;
                }

                // A null, empty or whitespace id is treated as the user cancelling.
                var taskId = await PromptForTaskIdAsync(session.TaskTrackingLabel);
                if (string.IsNullOrWhiteSpace(taskId))
                {
                    return;
                }

                await SaveToTaskAsync(taskId);

                // Update document state after successful export
                _documentTaskId = taskId;
                // The document state is rewritten after SaveToTaskAsync returns, and the file
                // binding is dropped.
                _documentTaskSystem = session.ActivityVendor.ToString();
                _documentFilePath = null;
                Title = taskId;
                ToolTipText = session.TaskTrackingLabel + " " + taskId;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting to task");
                await EldeTia.Client.Utils.MessageBoxHelper.GetErrorMessageBox("Export Failed", ex.Message)
                    .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
            }
        }

        /// <summary>
        /// Public wrapper to load deployment from XML string (used after login)
        /// </summary>
        public Task LoadFromXmlStringPublicAsync(string xmlContent, string taskId, string taskSystem)
        {
            // Forwards to the private XML-string loader unchanged.
            return LoadFromXmlStringAsync(xmlContent, taskId, taskSystem);
        }

        /// <summary>
        /// Loads deployment from XML string
        /// </summary>
        private async Task LoadFromXmlStringAsync(string xmlContent, string taskId, string taskSystem)
        {
            // Replaces the tab's items with those parsed from XML text taken from a work item.
            // Exceptions other than cancellation propagate, because only cancellation is caught.
            var ct = BeginBusyOperation("Loading deployment from task...");
            try
            {
                // When parsing yields null, the method returns before the items are cleared, so
                // the current content stays intact.
                var deployFile = DeployFileLoader.DeserializeFromXmlString(xmlContent);

                if (deployFile == null)
                {
                    await EldeTia.Client.Utils.MessageBoxHelper.GetWarningMessageBox("Import", "Could not read deployment data.")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    return;
                }

                // VCS mismatch check
                var vcs = _versionControlSessionService.CurrentVersionControlSession;
                // Only a "tfs" deployment opened under a non-Tfs VCS is warned about, and loading
                // continues after the dialog closes.
                if (vcs != null && vcs.IsValid
                    && !string.IsNullOrEmpty(deployFile.VcsType)
                    && deployFile.VcsType.Equals("tfs", StringComparison.OrdinalIgnoreCase)
                    && vcs.VersionControlSystem != EldeTia.Foundation.VersionControlSystem.Tfs)
                {
                    await EldeTia.Client.Utils.MessageBoxHelper.GetWarningMessageBox(
                        "Import",
                        $"The deployment is for TFS but the current VCS is {vcs.VersionControlSystem}. Items may not resolve correctly.")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                }

                // Existing items are replaced. Paths are deduplicated ignoring case, a null path
                // counts as empty, and the first occurrence wins. For example, "Db/A.sql" followed
                // by "db/a.sql" keeps only the first.
                OrderedItems.Clear();
                var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in deployFile.DeploymentItems)
                {
                    if (!existingPaths.Contains(item.Path ?? string.Empty))
                    {
                        existingPaths.Add(item.Path ?? string.Empty);
                        var category = _basketService.GetCategoryFromPath(item.Path ?? string.Empty);
                        var fileName = _basketService.GetFileNameFromPath(item.Path ?? string.Empty);

                        // Category and file name are derived from the path, overwriting whatever
                        // the XML held.
                        item.Category = category;
                        item.FileName = fileName;

                        var proxy = new DynamicProxy<DeploymentItem>(item);
                        SetBasketProperties(proxy, category, fileName);
                        OrderedItems.Add(proxy);
                    }
                }

                // The first refresh shows the loaded items before the possibly slow version
                // validation.
                RefreshSourceCache();

                // Update document state
                _documentFilePath = null; // Loading from task, not a file
                _documentTaskId = taskId;
                _documentTaskSystem = taskSystem;
                Title = taskId;
                ToolTipText = taskSystem + " " + taskId;

                // Add to recent list
                _recentlyUsedDeployFileService.AddItem(new RecentlyUsedItem($"{taskSystem} {taskId}", "task://" + taskSystem + "/" + taskId, DateTime.Now));

                // The logged count is taken after deduplication, so it can be lower than the
                // number of entries in the XML.
                _logger.LogInformation("Loaded deployment from {System} '{TaskId}' with {Count} items", taskSystem, taskId, OrderedItems.Count);

                // Validation uses the same token. Cancelling here lands in the catch block with
                // the items and binding already updated, but the undo history and IsDirty are not
                // reset.
                BusyMessage = "Validating version information...";
                await ValidateDeploymentItemVersions(ct);
                RefreshSourceCache();

                // Clearing both stacks stops undo from reaching the previous document. IsDirty is
                // false because the content now matches its source.
                _undoStack.Clear();
                _redoStack.Clear();
                CanUndo = false;
                CanRedo = false;
                IsDirty = false;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("LoadFromXmlString cancelled by user");
                return;
            }
            finally
            {
                EndBusyOperation();
            }
        }

        /// <summary>
        /// Public wrapper to load an existing deployment file for editing.
        /// </summary>
        public Task LoadFromFilePublicAsync(string filePath)
        {
            // Forwards to the private file loader unchanged.
            return LoadFromFileAsync(filePath);
        }

        /// <summary>
        /// Loads a deployment XML file and populates the tab's items.
        /// </summary>
        private async Task LoadFromFileAsync(string filePath)
        {
            // Mirrors the XML-string loader but reads from disk and binds the document to the file
            // path. Exceptions other than cancellation propagate to the caller.
            var ct = BeginBusyOperation("Loading deployment file...");
            try
            {
                // A null result leaves the current items untouched, because the method returns
                // before the list is cleared.
                var deployFile = DeployFileLoader.DeserializeFromXml(filePath);
                if (deployFile == null)
                {
                    await EldeTia.Client.Utils.MessageBoxHelper.GetWarningMessageBox("Open", "Could not read deployment file.")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                    return;
                }

                var vcs = _versionControlSessionService.CurrentVersionControlSession;
                // The same TFS check as the task loader: it only warns, and loading continues.
                if (vcs != null && vcs.IsValid
                    && !string.IsNullOrEmpty(deployFile.VcsType)
                    && deployFile.VcsType.Equals("tfs", StringComparison.OrdinalIgnoreCase)
                    && vcs.VersionControlSystem != EldeTia.Foundation.VersionControlSystem.Tfs)
                {
                    await EldeTia.Client.Utils.MessageBoxHelper.GetWarningMessageBox(
                        "Open",
                        $"The deployment file is for TFS but the current VCS is {vcs.VersionControlSystem}. Items may not resolve correctly.")
                        .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                }

                // The same case-insensitive first-wins deduplication by path as the task loader.
                OrderedItems.Clear();
                var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in deployFile.DeploymentItems)
                {
                    if (!existingPaths.Contains(item.Path ?? string.Empty))
                    {
                        existingPaths.Add(item.Path ?? string.Empty);
                        var category = _basketService.GetCategoryFromPath(item.Path ?? string.Empty);
                        var fileName = _basketService.GetFileNameFromPath(item.Path ?? string.Empty);

                        item.Category = category;
                        item.FileName = fileName;

                        var proxy = new DynamicProxy<DeploymentItem>(item);
                        SetBasketProperties(proxy, category, fileName);
                        OrderedItems.Add(proxy);
                    }
                }

                RefreshSourceCache();

                // The file binding replaces any task binding before validation starts.
                _documentFilePath = filePath;
                _documentTaskId = null;
                _documentTaskSystem = null;
                Title = Path.GetFileName(filePath);
                ToolTipText = filePath;

                _recentlyUsedDeployFileService.AddItem(new RecentlyUsedItem(
                    Path.GetFileName(filePath), filePath, DateTime.Now));

                _logger.LogInformation("Loaded deployment from {FilePath} with {Count} items", filePath, OrderedItems.Count);

                // Cancelling during validation skips the undo and IsDirty reset below, while the
                // new items stay loaded.
                BusyMessage = "Validating version information...";
                await ValidateDeploymentItemVersions(ct);
                RefreshSourceCache();

                // The undo history belongs to the replaced content, so it is dropped and the
                // document starts clean.
                _undoStack.Clear();
                _redoStack.Clear();
                CanUndo = false;
                CanRedo = false;
                IsDirty = false;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("LoadFromFile cancelled by user");
                return;
            }
            finally
            {
                EndBusyOperation();
            }
        }
    }
}
