/*
 * Backs a window that lists the tasks of a Git-based task-tracking session and lets the user
 * create new ones from a typed description. The constructor reads settings from the current
 * task-tracking session and the workspace, builds the commands and fills RecentTasks from the
 * recently used tasks service. InitializeAsync streams the session's tasks into ItemCollection.
 * AddTask creates a task from Description and reports the outcome through the message service.
 * Cancelling records a Cancel result and closes the view model, and closing empties
 * ItemCollection.
 */
using Catel.Collections;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using EldeTia.Foundation.TaskTracking;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git;
using EldeTia.ProgressReporting;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.Views;
using EldeTia.Wpf.Core.Helpers;
using EldeTia.Wpf.Core.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EldeTia.UI.ViewModels
{
	public sealed class TaskTrackingViewTasksViewModel : ViewModelBase
	{
		private readonly IVersionControlSessionService _versionControlSessionService;
		private readonly ITaskTrackingSessionService _taskTrackingSessionService;
		private readonly IMessageService _messageService;
		private readonly IPleaseWaitService _pleaseWaitService;
		private readonly IRecentlyUsedTasksService _recentlyUsedTasksService;
		private readonly IWorkspaceService _workspaceService;
		/// <summary>
		/// Only the cancel command assigns this, so MessageResult keeps its default value unless
		/// the user cancels.
		/// </summary>
		private MessageResult _result;
		private readonly List<string> _validatedTasks = new List<string>();
		/// <summary>
		/// Stays false when the workspace lookup below throws.
		/// </summary>
		private readonly bool _requireTaskId;

		public string TaskIdRegex { get; }

		public string TaskTrackingLabel { get; }

		public bool SupportsTasks { get; }

		/// <summary>
		/// Can only be true when SupportsTasks is true.
		/// </summary>
		public bool CanSearchTasks { get; }

        public MessageResult MessageResult => _result;


        public TaskTrackingViewTasksViewModel(
			IVersionControlSessionService versionControlSessionService,
			ITaskTrackingSessionService taskTrackingSessionService,
			IMessageService messageService,
			IPleaseWaitService pleaseWaitService,
			IRecentlyUsedTasksService recentlyUsedTasksService,
            IWorkspaceService workspaceService)
		{
			Argument.IsNotNull(() => versionControlSessionService);
			Argument.IsNotNull(() => taskTrackingSessionService);
			Argument.IsNotNull(() => messageService);
			Argument.IsNotNull(() => pleaseWaitService);
			Argument.IsNotNull(() => recentlyUsedTasksService);
			Argument.IsNotNull(() => workspaceService);

			// Both collections are created here, before InitializeAsync or the view can add to or
			// read from them.
			ItemCollection = new FastObservableCollection<IVersionControlCommitEntry>();

            SelectedStagedEntries = new Collection<object>();

			_versionControlSessionService = versionControlSessionService;
			_taskTrackingSessionService = taskTrackingSessionService;
			_messageService = messageService;
			_pleaseWaitService = pleaseWaitService;
			_recentlyUsedTasksService = recentlyUsedTasksService;
			_workspaceService = workspaceService;
			try
			{
				// This walks a chain of workspace properties. Any exception on the way is
				// swallowed, so construction still finishes with _requireTaskId left false.
				_requireTaskId = workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.WorkspaceContext.RequireTaskIdOnCommit;
			}
			catch (Exception e)
			{
				// Ignore
			}

			// TaskIdRegex stays null when there is no session or its pattern is blank or
			// whitespace.
			if (_taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null && !string.IsNullOrWhiteSpace(_taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx))
			{
				TaskIdRegex = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskIdRegEx;
			}

			// CanAddTask is checked again each time the Description setter raises
			// RaiseCanExecuteChanged.
			AddTaskCommand = new TaskCommand(AddTask, CanAddTask);
			CancelCommand = new Command(OnCancelExecuteAsync);
            RecentTasks = new ObservableCollection<string>();
			Title = "Commit";
			// Only the keys of the recently used items are shown, in the order the service
			// enumerates them.
			foreach (var item in _recentlyUsedTasksService.Items)
			{
				RecentTasks.Add(item.Key);
			}

			// With no current session, SupportsTasks and CanSearchTasks keep their default of
			// false.
			if (_taskTrackingSessionService.TaskTrackingSessionModel?.CurrentTaskTrackingSession != null)
			{
				SupportsTasks = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.CanAssociateCommit;
				CanSearchTasks = SupportsTasks && _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.CanSearchTasks;
				TaskTrackingLabel = _taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession.TaskTrackingLabel;
			}

			// Covers two cases, a missing session or a blank label from the session.
			if (string.IsNullOrWhiteSpace(TaskTrackingLabel))
			{
				TaskTrackingLabel = "Task Id";
			}
		}

		protected override async Task InitializeAsync()
		{
			// Only a Git task-tracking session supplies tasks. For any other session type,
			// ItemCollection stays empty.
			if (_taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession is GitTaskTrackingSession gitTaskTrackingSession)
			{
				// Tasks are added one at a time as the asynchronous stream yields them. The
				// default token means this loop cannot be cancelled.
				await foreach (var task in gitTaskTrackingSession.GetTasks(default))
				{
					ItemCollection.Add(task);
				}
			}

			await UpdateItems();

			await base.InitializeAsync();
		}

		/// <summary>
		/// Filters the untyped selection down to status entries. Only the note for the first
		/// selected entry's file path is deleted, so selecting three entries removes one note.
		/// </summary>
		public async Task UnstageSelectedStagedAsync()
		{
			if (_taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession is GitTaskTrackingSession gitTaskTrackingSession)
			{
				var selectedEntriesToUnstage = SelectedStagedEntries.OfType<VersionControlStatusEntry>().ToArray();

				if (selectedEntriesToUnstage.Length > 0)
				{
					await gitTaskTrackingSession.DeleteNote(selectedEntriesToUnstage.FirstOrDefault().FilePath, default);
				}
			}

			await UpdateItems();
		}

		/// <summary>
		/// Reads the current version control session as a Git session and discards the result.
		/// ItemCollection is not changed here.
		/// </summary>
		private async Task UpdateItems()
		{
			_ = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession as GitVersionControlSession;
		}

		private bool CanAddTask()
		{
			// A description of "   " counts as empty and disables the command.
			var canAddTask = !string.IsNullOrWhiteSpace(Description);

			return canAddTask;
		}

		/// <summary>
		/// Does nothing unless the session is a Git task-tracking session. On success it shows the
		/// new task id. Any exception is reported by its message instead of being thrown, and
		/// Description is not cleared afterwards.
		/// </summary>
		private async Task AddTask()
		{
			if (_taskTrackingSessionService.TaskTrackingSessionModel.CurrentTaskTrackingSession is GitTaskTrackingSession gitTaskTrackingSession)
			{
				try
				{
					var taskId = await gitTaskTrackingSession.CreateTask(Description, default);

					await _messageService.ShowInformationAsync($"Task '{taskId}' Created Successfully");
				}
				catch (Exception e)
				{
					await _messageService.ShowErrorAsync(e.Message);
				}
			}
		}

		/// <summary>
		/// This is async void because Command takes a plain Action. _result is set before closing,
		/// so MessageResult already reads Cancel by the time the view closes.
		/// </summary>
		private async void OnCancelExecuteAsync()
		{
			_result = MessageResult.Cancel;

			await CloseViewModelAsync(true);
		}

		protected override async Task OnClosedAsync(bool? result)
		{
			// Emptying the collection on close drops the task entries that InitializeAsync loaded.
			ItemCollection.Clear();

            await base.OnClosedAsync(result);
		}


		private static readonly ILog Log = LogManager.GetLogger(typeof(TaskTrackingViewTasksViewModel));

		/// <summary>
		/// Register the Description property so it is known in the class.
		/// </summary>
		public static readonly PropertyData DescriptionProperty = RegisterProperty(nameof(Description), typeof(string), null);

		/// <summary>
		/// Register the ItemCollection property so it is known in the class.
		/// </summary>
		public static readonly PropertyData ItemCollectionProperty = RegisterProperty(nameof(ItemCollection), typeof(FastObservableCollection<IVersionControlCommitEntry>), null);

		/// <summary>
		/// Register the RecentTasks property so it is known in the class.
		/// </summary>
		public static readonly PropertyData RecentTasksProperty = RegisterProperty(nameof(RecentTasks), typeof(ObservableCollection<string>), null);

		/// <summary>
		/// Register the SelectedStagedEntry property so it is known in the class.
		/// </summary>
		public static readonly PropertyData SelectedStagedEntryProperty = RegisterProperty(nameof(SelectedStagedEntry), typeof(VersionControlStatusEntry));

		public ICatelCommand AddTaskCommand { get; }

		public ICatelCommand UnstageSelectedStagedCommand { get; }

		public ICatelCommand CancelCommand { get; }

		public ICatelCommand CommitCommand { get; }

		public ICatelCommand CommitAndPushCommand { get; }

		public string Description
		{
			get => GetValue<string>(DescriptionProperty);
			set
			{
				SetValue(DescriptionProperty, value);

				// Re-evaluates CanAddTask so the add button follows the typed text.
				AddTaskCommand.RaiseCanExecuteChanged();
			}
		}

		public FastObservableCollection<IVersionControlCommitEntry> ItemCollection
		{
			get => GetValue<FastObservableCollection<IVersionControlCommitEntry>>(ItemCollectionProperty);
			set => SetValue(ItemCollectionProperty, value);
		}

        public ObservableCollection<string> RecentTasks
        {
            get => GetValue<ObservableCollection<string>>(RecentTasksProperty);
            set => SetValue(RecentTasksProperty, value);
        }

        /// <summary>
        /// A plain property, not registered with Catel, so replacing it raises no change
        /// notification. It holds objects, which is why UnstageSelectedStagedAsync filters it by
        /// type.
        /// </summary>
        public System.Collections.ObjectModel.Collection<object> SelectedStagedEntries { get; set; }

		/// <summary>
		/// Registered with Catel and independent of SelectedStagedEntries. Setting one does not
		/// change the other.
		/// </summary>
		public VersionControlStatusEntry SelectedStagedEntry
		{
			get => GetValue<VersionControlStatusEntry>(SelectedStagedEntryProperty);
			set => SetValue(SelectedStagedEntryProperty, value);
		}
	}
}
