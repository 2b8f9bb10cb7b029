using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;

using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;

using AvaloniaEdit.Document;

using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Converters;
using EldeTia.Client.Events;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Client.Views;
using EldeTia.Common;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Services;
using EldeTia.Common.Threading;
using EldeTia.Foundation;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.Templates.Model;
using EldeTia.VersionControl;
using EldeTia.VersionControl.VersionControl;

using FluentResults;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using MsBox.Avalonia;
using MsBox.Avalonia.Dto;

using ReactiveUI;
using Avalonia.ReactiveUI;

using DynamicData;

using VersionControlEvent = EldeTia.VersionControl.VersionControl.VersionControlEvent;

namespace EldeTia.Client.ViewModels
{
	public partial class ComponentViewModel :
		TabControlViewModelBase,
		ISelectionProvider,
		IHandle<DatabaseConnectionEvent>,
		IHandle<TemplateSavedEvent>,
		IHandle<VersionControlEvent>,
		IHandle<ActivitySessionChangedEvent>,
		IHandle<ComponentDraftChangedEvent>,
		IHandle<WorkspaceFileChangedEvent>,
		IHandle<ComponentsClonedEvent>,
		IHandle<ComponentsDiscardedEvent>
	{
		private async Task FindReferencingComponentsAsync()
		{
			_lookupsLogger.LogInformation("FindReferencingComponentsAsync - Starting");

			try
			{
				// Only rows backed by SqlComponent proxies count; other selected items are
				// ignored, and a missing source or selection yields an empty list.
				List<DynamicProxy<SqlComponent>> selectedItems = ComponentSource?.RowSelection?.SelectedItems?.OfType<DynamicProxy<SqlComponent>>().ToList()
				                                                 ?? new List<DynamicProxy<SqlComponent>>();

				if (selectedItems.Count == 0)
				{
					_lookupsLogger.LogWarning("FindReferencingComponentsAsync - No items selected");
					return;
				}

				IDatabaseSession? session = _databaseService.DatabaseSessionModel.CurrentDatabaseSession;
				if (session is null)
				{
					_lookupsLogger.LogWarning("No active database session");
					return;
				}

				// Gather the referenced tables across all selected components.
				HashSet<string> targetTableNames  = new(StringComparer.OrdinalIgnoreCase);
				// Component ids are compared case-sensitively, while table names ignore case, so
				// "ORDERS" and "orders" count as the same table.
				HashSet<string> targetComponentIds = new(StringComparer.Ordinal);
				List<SqlComponent> selectedComponents = new();

				foreach (DynamicProxy<SqlComponent> item in selectedItems)
				{
					SqlComponent selected = item.ProxiedObject;

					// Find the data template for the selected component
					DataTemplate? template = FindTemplateForComponent(selected);
					// A selected component without a data template is skipped, not reported, and
					// is left out of selectedComponents, so it is never matched against.
					if (template is null)
					{
						_lookupsLogger.LogWarning("No data template found for: {Category}/{FileName}", selected.Category, selected.FileName);
						continue;
					}

					selectedComponents.Add(selected);
					targetComponentIds.Add(template.ComponentId);
					foreach (Table table in template.Tables)
					{
						targetTableNames.Add(table.TableName);
					}
				}

				// Every selected component may have lacked a template or tables; either way there
				// is nothing to search for, so the user is told and nothing is scanned.
				if (targetTableNames.Count == 0)
				{
					await MessageBoxHelper.GetInfoMessageBox("Find Dependants", "No tables defined in template(s) for the selected component(s).")
					                      .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
					return;
				}

				// Find any template whose referenced tables intersect the selection.
				List<DataTemplate> candidateTemplates = _templateService.GetTemplates().OfType<DataTemplate>().ToList().Where(candidate => HasTemplateLookupToTables(candidate, targetTableNames)).ToList();
				if (candidateTemplates.Count == 0)
				{
					await MessageBoxHelper.GetInfoMessageBox("Find Dependants",  "No components found that depend on the selected component(s).")
					                      .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
					return;
				}

				// From here on every exit path must call EndBusyOperation, including both catch
				// blocks below.
				CancellationToken ct = BeginBusyOperation("Finding dependants - loading components...");

				List<SqlComponent> candidateComponents = new();
				await Task.Run(async () =>
				{
					foreach (DataTemplate template in candidateTemplates)
					{
						if (ct.IsCancellationRequested)
						{
							break;
						}

						foreach (string query in template.DynamicQueries)
						{
							candidateComponents.AddRange(await GetComponentsFromQuery(session, template, query));
						}
					}
				}, ct);

				// Cancelling only stops the loop between templates; components already loaded stay
				// in the list but are dropped by this early return.
				if (ct.IsCancellationRequested)
				{
					EndBusyOperation();
					_lookupsLogger.LogInformation("FindReferencingComponentsAsync - Cancelled during loading");
					return;
				}

				if (candidateComponents.Count == 0)
				{
					EndBusyOperation();
					await MessageBoxHelper.GetInfoMessageBox("Find Dependants", "No component instances found that depend on the selected component(s).")
					                      .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
					return;
				}

				BusyMessage = $"Verifying references (0 / {candidateComponents.Count})...";

				List<SqlComponent> results = new();
				object resultsLock = new();

				int maxDegreeOfParallelism = _configuration.GetValue("MaxDegreeOfParallelism", DefaultMaxDegreeOfParallelism);
				if (maxDegreeOfParallelism < 1)
				{
					maxDegreeOfParallelism = DefaultMaxDegreeOfParallelism;
				}

				// The scheduler caps how many GetRow lookups run at once; the limit comes from the
				// "MaxDegreeOfParallelism" setting, and a missing, zero or negative value falls
				// back to DefaultMaxDegreeOfParallelism.
				TaskFactory taskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(maxDegreeOfParallelism));
				List<Task> tasks = new();

				int verified = 0;
				foreach (SqlComponent candidate in candidateComponents)
				{
					if (ct.IsCancellationRequested)
					{
						break;
					}

					Task task = taskFactory.StartNew(() =>
					{
						if (ct.IsCancellationRequested)
						{
							return;
						}

						// A failure on one candidate is logged and skipped, so one bad row does
						// not stop the check of the others, and the counter below still advances.
						try
						{
							if (IsComponentReferencingAnySelected(candidate, selectedComponents))
							{
								// results is a plain List shared by all worker tasks, so every Add
								// must stay inside this lock.
								lock (resultsLock)
								{
									results.Add(candidate);
								}
							}
						}
						catch (Exception ex)
						{
							_lookupsLogger.LogError(ex, "Error while checking {FileName}", candidate.FileName);
						}

						// verified is only ever raised through Interlocked because many tasks
						// finish at once. The progress text refreshes every 25 checks and on the
						// last one, so 60 candidates update it at 25, 50 and 60.
						Interlocked.Increment(ref verified);
						// verified is read here without Interlocked, so two tasks may see the same
						// value; at worst the progress text is set twice or a step is skipped.
						if ((verified % 25) == 0 || verified == candidateComponents.Count)
						{
							BusyMessage = $"Verifying references ({verified} / {candidateComponents.Count})...";
						}
					});

					tasks.Add(task);
				}

				try
				{
					// Exceptions that escape the workers are logged here rather than rethrown, so
					// the busy state is still ended below and any results gathered so far are
					// kept.
					await Task.WhenAll(tasks);
				}
				catch (Exception ex)
				{
					_lookupsLogger.LogError(ex, "Error during reference verification");
				}

				// The busy state ends before the cancellation check, so both the cancelled and the
				// finished paths clear it exactly once.
				EndBusyOperation();

				if (ct.IsCancellationRequested)
				{
					_lookupsLogger.LogInformation("FindReferencingComponentsAsync - Cancelled during verification");
					return;
				}

				if (results.Count == 0)
				{
					await MessageBoxHelper.GetInfoMessageBox("Find Dependants", "No components found that depend on the selected component(s).")
					                      .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
					return;
				}

				_lookupsLogger.LogInformation("Found {Count} dependant components across {SelectedCount} component(s)", results.Count, selectedItems.Count);

				// Open results in a new tab.
				string dynamicTitle = selectedItems.Count == 1 ? $"Dependants - {selectedItems[0].ProxiedObject.FileName}" : $"Dependants - {selectedItems.Count} components";
				OpenLookupResultsTab(dynamicTitle, results);
			}
			catch (OperationCanceledException)
			{
				EndBusyOperation();
				_lookupsLogger.LogInformation("FindReferencingComponentsAsync - Cancelled");
			}
			catch (Exception ex)
			{
				EndBusyOperation();
				_lookupsLogger.LogError(ex, "FindReferencingComponentsAsync - Exception occurred");

				await MessageBoxHelper.GetErrorMessageBox("Error", $"An error occurred while finding dependants:\n\n{ex.Message}")
				                      .ShowWindowDialogAsync(WindowHelper.Instance.MainWindow);
			}
		}

		private async Task LoadComponentsAsync()
		{
			// Wait for any previous LoadComponentsAsync to finish before starting a new one
			await _loadGate.WaitAsync();
			try
			{
				// The selection is cleared before the reload so that rows from the old data are
				// not kept selected.
				ComponentSource?.RowSelection?.Clear();

				IsBusy = true;
				BusyMessage = IsBasketMode ? "Loading basket..." : "Loading components...";

				await LoadDataAsync();

				// Filters are refreshed after the data load so they evaluate the new rows; any
				// filter that is null is skipped.
				_basketFilter?.Refresh();
				_databaseStatusFilter?.Refresh();
				_workspaceStatusFilter?.Refresh();
				_versionStatusFilter?.Refresh();

				// Skip version control initialization in basket mode - it's not applicable and blocks the UI
				if (!IsBasketMode)
				{
					CheckForExistingDrafts();     // Restores differences from saved drafts
				}

				// IsBusy is dropped before version control starts, so the grid can be used while
				// it initializes.
				IsBusy = false;

				// In basket mode, version control is not applicable (items may be from multiple databases/sessions)
				// Skip InitializeVersionControl() which blocks the UI trying to access session-specific version control
				if (!IsBasketMode)
				{
					await InitializeVersionControl();
				}
				else
				{
					// Basket mode: just update version control status from pre-set session values
					IVersionControlSession? basketVersionSession = _versionControlSessionService?.CurrentVersionControlSession;
					if (basketVersionSession is not null && basketVersionSession.IsValid)
					{
						HasVersionControl = true;
						// Any system other than Team Foundation Server is treated as Git, so
						// exactly one of the two flags is true.
						IsGitSession = basketVersionSession.VersionControlSystem != VersionControlSystem.TeamFoundationServer;
						IsTfsSession = basketVersionSession.VersionControlSystem == VersionControlSystem.TeamFoundationServer;
						
						// Load cached branches for Git basket mode sessions
						// Without this, IsVersionControlEnabled remains false, which prevents
						// menu items from being enabled after switching from Git session to basket mode
						if (IsGitSession)
						{
							LoadCachedBranches();
						}
					}

					UpdateVersionControlStatus();
				}

				// Try to apply selection after data is loaded
				if (_pendingSelectionFileName is not null)
				{
					// The pending name is taken and cleared before the await, so a later load does
					// not apply it a second time.
					string? fileNameToSelect = _pendingSelectionFileName;
					_pendingSelectionFileName = null;

					// Wait for background task to complete if still running
					await _backgroundDatabaseTask;

					ApplySelectionWhenDataReady(fileNameToSelect);
				}

				// The selection counts are posted at background priority so they are read after
				// queued UI updates have run.
				Dispatcher.UIThread.Post(
					() => { _selectionStateService.UpdateSelection(ComponentSource?.RowSelection?.SelectedItems.Count ?? 0, _componentSource.Count); },
					DispatcherPriority.Background);

				await _backgroundDatabaseTask;
			}
			finally
			{
				// Always ensure IsBusy is cleared, even if an exception occurs
				// (IsBusy might have been set to false already in the normal path above)
				IsBusy = false;
				_loadGate.Release();
			}
		}

		/// <summary>
		/// The candidate's query row (its Variables) references a selected component when a lookup column of its
		/// template holds the selected component's value of the looked-up column.
		/// </summary>
		private bool IsComponentReferencingAnySelected(SqlComponent candidate, List<SqlComponent> selectedComponents)
		{
			DataTemplate? template = FindTemplateForComponent(candidate);
			if (template is null)
			{
				return false;
			}

			foreach (Table table in template.Tables)
			{
				foreach (Column column in table.Columns)
				{
					foreach (Lookup lookup in column.Lookups)
					{
						if (string.IsNullOrEmpty(lookup.ReferenceId) || !candidate.Variables.TryGetValue(column.Name, out string? value))
						{
							continue;
						}

						if (selectedComponents.Any(selected => selected.DefinitionId == lookup.ReferenceId &&
						                                       selected.Variables.TryGetValue(lookup.Column, out string? key) &&
						                                       string.Equals(key, value, StringComparison.OrdinalIgnoreCase)))
						{
							return true;
						}
					}
				}
			}

			return false;
		}
	}
}
