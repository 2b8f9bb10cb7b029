using System.Collections.Immutable;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using EldeTia.Client.Contracts.Interfaces;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Interfaces;
using EldeTia.Repository.Model;
using DynamicData;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ReactiveUI;
using EldeTia.Common.Interfaces;
using EldeTia.Templates;
using EldeTia.VersionControl;
using Microsoft.Extensions.Configuration;
using MsBox.Avalonia.Enums;
using ToolTip = Avalonia.Controls.ToolTip;
using Avalonia.VisualTree;
using EldeTia.Client.Converters;
using EldeTia.VersionControl.Interfaces;

namespace EldeTia.Client.ViewModels;

public partial class ComponentViewModel : TabControlViewModelBase, ISelectionProvider,
    IHandle<DatabaseConnectionEvent>,
    IHandle<TemplateSavedEvent>,
    IHandle<EldeTia.VersionControl.VersionControl.VersionControlEvent>,
    IHandle<ActivitySessionChangedEvent>,
    IHandle<ComponentDraftChangedEvent>,
    IHandle<WorkspaceFileChangedEvent>,
    IHandle<ComponentsClonedEvent>,
    IHandle<ComponentsDiscardedEvent>
{
    #region Extract to location

    /// <summary>
    /// Exports every selected SqlComponent to a folder the user picks, in parallel and cancellable
    /// from the progress dialog. Nothing happens if the selection is empty, no session is active,
    /// the main window is missing, or the picker returns no local path.
    /// </summary>
    public async Task ExtractComponentsToLocationAsync()
    {
        var componentsToExtract = ComponentSource?.RowSelection?.SelectedItems.ToList() ?? [];
            
        if (componentsToExtract.Count == 0)
            return;

        var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
        if (session == null)
        {
            _logger.LogWarning("No active database session. Cannot export.");
            return;
        }

        // Open folder selection dialog
        var mainWindow = WindowHelper.Instance.MainWindow; 
        if (mainWindow == null)
        {
            _logger.LogError("MainWindow is null, cannot open folder dialog");
            return;
        }

        var folders = await mainWindow.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Destination Folder",
            AllowMultiple = false
        });

        if (folders.Count == 0)
            return;

        var selectedFolder = folders[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(selectedFolder))
            return;

        // Filter to only SqlComponents
        var components = componentsToExtract.OfType<DynamicProxy<SqlComponent>>().ToList();
        if (components.Count == 0)
            return;

        // Create progress dialog
        var progressViewModel = new ProgressViewModel("Database Pull to Folder...");
        progressViewModel.AddAnonymousTask(components.Count);
        
        // A configured value below 1, including the 0 that a non-numeric entry can parse to, falls
        // back to DefaultMaxDegreeOfParallelism, since Parallel.ForEachAsync rejects 0 and any negative
        // value other than -1.
        var maxThreads = _configuration.GetValue<int>("MaxDegreeOfParallelism", DefaultMaxDegreeOfParallelism);
        if (maxThreads < 1) maxThreads = DefaultMaxDegreeOfParallelism;
        
        var templateLookup = BuildTemplateLookup();
        
        // Suppress file watching during batch extraction to avoid unnecessary resolve operations
        var suppressWatching = components.Count > 1;
        if (suppressWatching)
        {
            SuppressFileWatching();
        }
        
        var progressTask = _visualizerService.ShowDialog(progressViewModel);
        
        // The short delay gives the UI a chance to show the progress dialog before the parallel
        // work begins.
        await Task.Delay(50); // Delay for UI update
        
        try
        {
            // Process extractions in parallel
            await Parallel.ForEachAsync(components, new ParallelOptions
            {
                MaxDegreeOfParallelism = maxThreads,
                CancellationToken = progressViewModel.CancellationToken
            }, async (component, token) =>
            {
                // Each call gets the same session, folder and template lookup, and asDelete is
                // false. Its result is not read here; failures are logged inside
                // ExtractComponentCoreAsync, which returns a result instead of throwing.
                var result = await ExtractComponentCoreAsync(component, session, selectedFolder, false, token, templateLookup);

                progressViewModel.TaskCompleted();
            });
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Extract to location was cancelled");
            // Once the loop is cancelled, the remaining components are counted as done so the
            // progress count reaches TotalTasks; with 10 components and 4 finished before cancel,
            // TaskCompleted runs 6 more times here.
            while (progressViewModel.GetCompletedCount() < progressViewModel.TotalTasks)
            {
                progressViewModel.TaskCompleted();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during extract to location");
        }

        // File watching resumes after both the cancelled and the failed path, because each catch
        // block handles its exception; ResumeFileWatching is paired with SuppressFileWatching only
        // when more than one component was exported.
        if (suppressWatching)
        {
            ResumeFileWatching();
        }

        // The progress dialog is awaited last, so this method does not return until the dialog
        // task started earlier has finished.
        await progressTask;
    }

    #endregion

    #region Dependencies

#if LEFT_OUT_REPEATED_MEMBER // repeats FindReferencedLookupsAsync of ComponentViewModel.LookupsAndComponentFilter.cs, the copy of the current set
    /// <summary>
    /// Collects the lookups that the selected SqlComponents reference and opens them in a new tab.
    /// With no selection or no session it only logs; with no results it shows an information box
    /// instead of a tab.
    /// </summary>
    public async Task FindReferencedLookupsAsync()
    {
        _lookupsLogger.LogInformation("FindReferencedLookupsAsync - Starting");

        try
        {
            // Get all selected components
            var selectedItems = ComponentSource?.RowSelection?.SelectedItems.OfType<DynamicProxy<SqlComponent>>().ToList()
                ?? [];

            if (selectedItems.Count == 0)
            {
                _lookupsLogger.LogWarning("FindReferencedLookupsAsync - No items selected");
                return;
            }

            var session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
            if (session == null)
            {
                _lookupsLogger.LogWarning("No active database session");
                return;
            }

            // Show busy indicator while searching for dependencies
            var ct = BeginBusyOperation("Finding dependencies...");

            var allReferences = new List<SqlComponent>();

            // Run the dependency analysis on a background thread
            await Task.Run(() =>
            {
                // For each selected component, find its references
                // When multiple components are selected, FindAllReferencedLookupsAsync
                // will automatically aggregate all dependencies
                foreach (var component in selectedItems)
                {
                    // Cancellation is checked between components, so a component already being
                    // analysed runs to the end before the loop stops.
                    ct.ThrowIfCancellationRequested();
                    var references = session.FindAllReferencedLookupsAsync(component);
                    // The list is replaced on every pass by the return value, and the policy is
                    // read from configuration each time, defaulting to KindMatched.
                    allReferences = session.ApplyDependencyKindPolicyAndAppendDependencyReferences(
                        allReferences,
                        references,
                        Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<DependencyArtifactKindPolicy>(_configuration, "DependencyArtifactKindPolicy", DependencyArtifactKindPolicy.KindMatched));
                }
            }, ct);


            // The busy indicator is ended before the cancellation check, so it is cleared on both
            // paths. Each catch block also ends it for the paths that throw.
            EndBusyOperation();

            if (ct.IsCancellationRequested)
            {
                _lookupsLogger.LogInformation("FindReferencedLookupsAsync - Cancelled");
                return;
            }

            if (allReferences.Count == 0)
            {
                await MessageBoxHelper.GetInfoMessageBox(
                    "Find Dependencies",
                    "No dependencies found for the selected component(s)."
                ).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
                return;
            }

            _lookupsLogger.LogInformation("Found {Count} referenced lookups across {SelectedCount} component(s)",
                allReferences.Count, selectedItems.Count);

            // Build tab title based on selection
            var tabTitle = selectedItems.Count == 1
                ? $"Dependencies - {selectedItems[0].ProxiedObject.FileName}"
                : $"Dependencies - {selectedItems.Count} components";

            // Create a new lookup tab and display results
            OpenLookupResultsTab(tabTitle, allReferences);
        }
        catch (OperationCanceledException)
        {
            EndBusyOperation();
            _lookupsLogger.LogInformation("FindReferencedLookupsAsync - Cancelled");
        }
        catch (Exception ex)
        {
            EndBusyOperation();
            _lookupsLogger.LogError(ex, "FindReferencedLookupsAsync - Exception occurred");
            await MessageBoxHelper.GetErrorMessageBox(
                "Error",
                $"An error occurred while finding dependencies:\n\n{ex.Message}"
            ).ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
        }
    }
#endif

    #endregion
    
    
    #region Bulk Extraction Helper
    
    
    /// <summary>
    /// Core extraction logic that writes the component to disk and updates database extraction status.
    /// </summary>
    /// <param name="component">The component to extract</param>
    /// <param name="session">Database session</param>
    /// <param name="workingDirectory">The working directory to extract to (e.g., export directory)</param>
    /// <param name="asDelete">Whether this is a deletion operation</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="templateByDefinitionId">Optional template lookup by definition id</param>
    /// <returns>BulkExtractionResult with extraction status</returns>
    private async Task<BulkExtractionResult> ExtractComponentCoreAsync(
        DynamicProxy<SqlComponent> component,
        IDatabaseSession session,
        string workingDirectory,
        bool asDelete,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, IEldeTiaTemplate>? templateByDefinitionId = null)
    {
        try
        {
            // Build the full path from RelativeFileName and working directory
            // This ensures we use the correct extraction location (e.g., export directory)
            var fullFileExportPath = System.IO.Path.Combine(workingDirectory, component.ProxiedObject.RelativeFileName);

            // Extract the component
            var result = await ExtractComponentCoreAsync(component, session, fullFileExportPath, asDelete, cancellationToken, component.ProxiedObject.ContentHash, templateByDefinitionId);
            
            if (!result.Success)
            {
                return new BulkExtractionResult
                {
                    Component = component,
                    Messages = result.Message is "Cancelled" or null ? [] : [result.Message],
                    HasWarning = result.IsWarning,
                    WarningMessage = result.IsWarning ? result.Message : null,
                    ComponentNotFound = result.ComponentNotFound,
                    UpdateRepository = false
                };
            }

            // Cancellation after a successful write still skips the metadata update, so
            // UpdateRepository stays false.
            if (cancellationToken.IsCancellationRequested)
            {
                return new BulkExtractionResult
                {
                    Component = component,
                    Messages = [],
                    UpdateRepository = false
                };
            }

            ///////////////////////////////
            // UPDATE EXTRACTION METADATA
            ///////////////////////////////
            
            var now = DateTime.Now;

            // Determine if file content changed
            var computedHash = result.ContentHash;
            var fileContentChanged = true;

            // An empty stored hash always counts as changed, so the first export sets UpdatedDate.
            // Matching hashes keep the earlier UpdatedDate but still refresh ExtractedDate.
            if (!string.IsNullOrEmpty(component.ProxiedObject.ContentHash) && computedHash == component.ProxiedObject.ContentHash)
            {
                // Content hasn't changed since last extraction
                fileContentChanged = false;
            }

            // Update content tracking fields
            component.ProxiedObject.ContentHash = computedHash!;
            component.ProxiedObject.ExtractedDate = now;
            component.ProxiedObject.ExtractedFrom = session.ConnectionName;
            component.ProxiedObject.ContentSize = result.ContentLength;

            // Update UpdatedDate if content changed
            if (fileContentChanged) component.ProxiedObject.UpdatedDate = now;
            
            ///////////////////////////////
            // END OF: UPDATE EXTRACTION METADATA
            ///////////////////////////////

            // Get actual file timestamp after writing
            var actualFileTime = new System.IO.FileInfo(fullFileExportPath).LastWriteTime;
            
            return new BulkExtractionResult
            {
                Component = component,
                Messages = [],
                SqlComponent = ComponentToSqlComponent(component.ProxiedObject),
                FileChanged = fileContentChanged,
                ActualFileTime = actualFileTime,
                UpdateRepository = true
            };
        }
        catch (OperationCanceledException)
        {
            // Treat cancellation as non-error - just return empty result
            return new BulkExtractionResult
            {
                Component = component,
                Messages = [],
                UpdateRepository = false
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error extracting component {ComponentName}", component.ProxiedObject.Name);
            return new BulkExtractionResult
            {
                Component = component,
                Messages = [$"Error: {ex.Message}"],
                HasError = true,
                ErrorMessage = $"Extraction failed: {ex.Message}",
                UpdateRepository = false
            };
        }
    }

    #endregion
}
