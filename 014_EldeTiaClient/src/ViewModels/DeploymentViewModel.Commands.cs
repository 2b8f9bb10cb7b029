/*
 * Gates deployment actions behind validation and declares the view model's snapshot flag and
 * command properties. ValidateAndGateAsync rejects an empty deployment, runs version validation
 * under a busy indicator, refreshes the validation banner, and then shows any invalid items in a
 * modal dialog. It returns true only when nothing is invalid. The command properties are get-only,
 * so they can only be set during construction.
 */
using EldeTia.Client.Views;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services;
using EldeTia.Client.Utils;
using EldeTia.Common;
using EldeTia.Foundation.Deployment.Model;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Unit = System.Reactive.Unit;

namespace EldeTia.Client.ViewModels;

public partial class DeploymentViewModel : TabControlViewModelBase, ISelectionProvider
{
	/// <summary>
	/// Returns false whenever the action must not go ahead: empty list, user cancellation or
	/// invalid items. actionName is passed to the dialog and to the cancellation log.
	/// </summary>
	private async Task<bool> ValidateAndGateAsync(string actionName)
	{
		// Guard: Empty deployment
		if (OrderedItems.Count == 0)
		{
			var popup = new DeploymentValidationWindow();
			popup.SetErrors(actionName, [new ValidationErrorItem { Path = "(empty)", Error = "There are no items in the deployment" }]);
			await popup.ShowDialog(WindowHelper.Instance.MainWindow!);
			return false;
		}

		// The token is handed to the version check, and the finally block ends the busy state on
		// every exit path, including exceptions other than cancellation, which propagate to the
		// caller.
		var busyToken = BeginBusyOperation("Validating deployment items...");
		try
		{
			await ValidateDeploymentItemVersions(busyToken);
		}
		catch (OperationCanceledException)
		{
			_logger.LogInformation("Validation cancelled by user during {Action}", actionName);
			// A cancelled validation returns false without showing any dialog.
			return false;
		}
		finally
		{
			EndBusyOperation();
		}

		// Clearing the dismissed flag first makes the banner show again after each new validation.
		_validationBannerDismissed = false;
		UpdateValidationBanner();

		// An item counts as invalid if its status is INVALID, or if it has errors and is not
		// deleted at latest. Errors on items deleted at latest are ignored unless the status is
		// INVALID.
		var invalidItems = OrderedItems
		   .Where(i => i.ProxiedObject.ValidStatus == ValidStatus.INVALID
					|| i.HasErrors && !i.ProxiedObject.IsDeletedAtLatest)
		   .ToList();

		if (invalidItems.Count == 0)
		{
			return true;
		}

		var errorItems = invalidItems.Select(item =>
		{
			// Keeps the last two path segments, so "a/b/c.sql" becomes "b/c.sql" and "c.sql" stays
			// as is; a null path becomes "(unknown)".
			string[] parts = (item.ProxiedObject.Path ?? "(unknown)").Split('/');
			string name = parts.Length >= 2
				? parts[^2] + "/" + parts[^1]
				: parts[^1];
			// Uses the item's first reported error, falling back on whether a version is present.
			string error = item.GetErrors().Cast<object>().FirstOrDefault()?.ToString()
						?? (string.IsNullOrEmpty(item.ProxiedObject.Version)
							? "No version — not found in version control"
							: "Invalid item");
			return new ValidationErrorItem { Path = name, Error = error };
		}).ToList();

		var validationWindow = new DeploymentValidationWindow();
		validationWindow.SetErrors(actionName, errorItems);
		await validationWindow.ShowDialog(WindowHelper.Instance.MainWindow!);
		return false;
	}

	 	public bool HasSnapshotData
	 	{
	 		get => _hasSnapshotData;
	 		// Raises change notification only when the value actually changes.
	 		private set => this.RaiseAndSetIfChanged(ref _hasSnapshotData, value);
	 	}
	 	public ReactiveCommand<Unit, Unit> DatabaseSnapshotCommand { get; }
	 	public ReactiveCommand<Unit, Unit> VerifyCommand { get; }
	 	public ReactiveCommand<Unit, Unit> WhatIfCommand { get; }
	 	public ReactiveCommand<Unit, Unit> ExportScriptCommand { get; }
	 	public ReactiveCommand<Unit, Unit> DeployCommand { get; }
	 	public ReactiveCommand<Unit, Unit> MoveUpCommand { get; }
	 	public ReactiveCommand<Unit, Unit> MoveDownCommand { get; }
	 	public ReactiveCommand<int, Unit> MoveToCommand { get; }
	 	public ReactiveCommand<Unit, Unit> DeleteSelectedRowsCommand { get; }
	 	public ReactiveCommand<Unit, Unit> AddToBasketCommand { get; }
	 	public ReactiveCommand<Unit, Unit> UndoCommand { get; }
	 	public ReactiveCommand<Unit, Unit> RedoCommand { get; }
	 	public ReactiveCommand<Unit, Unit> SelectAllCommand { get; }
	 	public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
	 	public ReactiveCommand<Unit, Unit> AddFromBasketCommand { get; }
	 	public ReactiveCommand<Unit, Unit> GenerateFromBranchCommand { get; }
	 	public ReactiveCommand<Unit, Unit> SaveCommand { get; }
	 	public ReactiveCommand<Unit, Unit> SaveAsCommand { get; }
	 	public ReactiveCommand<Unit, Unit> SaveAsExportCommand { get; }
	 	public ReactiveCommand<Unit, Unit> UpdateToLatestCommand { get; }
	 	public ReactiveCommand<Unit, Unit> DismissValidationBannerCommand { get; }
	 	public ReactiveCommand<Unit, Unit> UpdateAllToLatestCommand { get; }
	 	public ReactiveCommand<Unit, Unit> CompareWithLatestCommand { get; }
	 	public ReactiveCommand<Unit, Unit> CompareWithWorkspaceCommand { get; }
	 	public ReactiveCommand<Unit, Unit> CompareWithDbSnapshotCommand { get; }
	 	public ReactiveCommand<Unit, Unit> ViewHistoryCommand { get; }
	 	public ReactiveCommand<Unit, Unit> OpenScriptCommand { get; }
	 	public ReactiveCommand<Unit, Unit> AddComponentsCommand { get; }
}
