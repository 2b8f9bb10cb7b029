/*
 * Tracks progress of a batch of background tasks for display, exposing a percentage, a status
 * text, a visibility flag and a cancel command. Callers register work through AddTask, AddTasks or
 * AddAnonymousTask, which sets the total, then call TaskCompleted once per finished unit. Counters
 * are guarded by a shared lock and read from any thread, while bound properties are only changed
 * in callbacks posted to the Avalonia UI thread. When the last unit completes, or cancellation
 * runs, the Finished callback fires and ShouldAutoClose is raised. FinalizeAction is a separate
 * observable record of one numbered step with a status and detail.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using Avalonia.Threading;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class ProgressViewModel : ViewModelBase
{
	public delegate void FinishedDelegate();

	/// <summary>
	/// _completedCount is the lock-guarded counter, while CompletedTasks is only the bound copy
	/// refreshed on the UI thread.
	/// </summary>
	private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
	private readonly object _lockObject = new();
	private double _progress;
	private bool _isVisible;
	private bool _isIndeterminate;
	private bool _isCancellationRequested;
	private readonly CancellationTokenSource _cancelToken;
	private int _completedCount;
	private int _completedTasks;
	private int _anonymousTasks;
	private int _totalTasks;
	private bool _isFinished;
	private string _status = string.Empty;
	private readonly ObservableCollection<Task> _taskList = new();
	private FinishedDelegate? _finishedDelegate;
	private bool _shouldAutoClose;
	private volatile bool _progressUpdatePending;
	private DateTime _lastProgressUpdate = DateTime.MinValue;
	private static readonly TimeSpan ProgressUpdateThrottle = TimeSpan.FromMilliseconds(50);

	public double Progress
	{
		get => _progress;
		set => this.RaiseAndSetIfChanged(ref _progress, value);
	}

	public string Status
	{
		get => _status;
		set => this.RaiseAndSetIfChanged(ref _status, value);
	}

	public bool IsVisible
	{
		get => _isVisible;
		set => this.RaiseAndSetIfChanged(ref _isVisible, value);
	}

	public bool IsIndeterminate
	{
		get => _isIndeterminate;
		set
		{
			// Switching into indeterminate mode replaces the status with a generic text, because
			// the count-based status is no longer written while indeterminate.
			if (this.RaiseAndSetIfChanged(ref _isIndeterminate, value))
			{
				if (value) Status = "Working...";
			}
		}
	}

	public bool IsCancellationRequested
	{
		get => _isCancellationRequested;
		set => this.RaiseAndSetIfChanged(ref _isCancellationRequested, value);
	}

	public CancellationToken CancellationToken => _cancelToken.Token;

	public int CompletedTasks
	{
		get => _completedTasks;
		internal set => this.RaiseAndSetIfChanged(ref _completedTasks, value);
	}

	public int GetCompletedCount()
	{
		lock (_lockObject) return _completedCount;
	}

	/// <summary>
	/// Returns a snapshot copy, so callers can enumerate it while other threads keep adding tasks.
	/// </summary>
	public IReadOnlyList<Task> Tasks => [.. _taskList];

	public int TotalTasks
	{
		get => _totalTasks;
		internal set => this.RaiseAndSetIfChanged(ref _totalTasks, value);
	}

	public FinishedDelegate? Finished
	{
		get => _finishedDelegate;
		// Setting a handler after the work already finished calls it at once, so a late subscriber
		// still gets its completion notice.
		set
		{
			_finishedDelegate = value;
			lock (_lockObject)
			{
				if (_isFinished && _finishedDelegate != null)
				{
					_finishedDelegate.Invoke();
				}
			}
		}
	}
	public bool ShouldAutoClose
	{
		get => _shouldAutoClose;
		set => this.RaiseAndSetIfChanged(ref _shouldAutoClose, value);
	}

	public ReactiveCommand<Unit, Unit> CancelCommand { get; }

	public ProgressViewModel() : this("Progress")
	{
	}

	public ProgressViewModel(CancellationTokenSource cancellationTokenSource) : this("Progress", cancellationTokenSource)
	{
	}

	public ProgressViewModel(string title) : this(title, new CancellationTokenSource())
	{
	}

	public ProgressViewModel(string title, CancellationTokenSource cancellationTokenSource)
	{
		Title = title;
		_cancelToken = cancellationTokenSource;
		CancelCommand = ReactiveCommand.CreateFromTask(OnCancelExecute);
		try
		{
			// An already cancelled source is only logged at debug level; construction still
			// succeeds.
			cancellationTokenSource.Token.ThrowIfCancellationRequested();
		}
		catch (OperationCanceledException oex)
		{
			_logger.LogDebug(oex, "Cancellation token already cancelled");
		}
	}

	public void AddTask(Task task)
	{
		lock (_lockObject)
		{
			_taskList.Add(task);
			// The total is recomputed from the list count plus anonymous units rather than
			// incremented, so it always matches both sources.
			_totalTasks = _taskList.Count + _anonymousTasks;
		}
		UpdateProgress();
	}

	public void AddTasks(IEnumerable<Task> tasks)
	{
		lock (_lockObject)
		{
			foreach (var task in tasks)
			{
				_taskList.Add(task);
			}
			_totalTasks = _taskList.Count + _anonymousTasks;
		}
		UpdateProgress();
	}

	public void AddAnonymousTask(int count)
	{
		lock (_lockObject)
		{
			_anonymousTasks += count;
			_totalTasks = _taskList.Count + _anonymousTasks;
		}
		UpdateProgress();
	}

	public async Task CancelTasksAsync()
	{
		await OnCancelExecute();
	}
	private async Task OnCancelExecute()
	{
		try
		{
			lock (_lockObject)
			{
				Status = "Cancelling...";
				IsCancellationRequested = true;
			}

			// With throwOnFirstException true, an exception from a registered token callback
			// propagates here and is logged by the handlers below instead of escaping the command.
			_cancelToken.Cancel(throwOnFirstException: true);
			await Task.Delay(100);
		}
		catch (OperationCanceledException oex)
		{
			_logger.LogDebug(oex, "Task cancellation handled");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error during cancellation");
		}
		// Runs whether or not cancelling threw, so the dialog always reaches the Cancelled state
		// and may close.
		Dispatcher.UIThread.Post(() =>
		{
			_finishedDelegate?.Invoke();
			Status = "Cancelled";
			ShouldAutoClose = true;
		}, DispatcherPriority.Render);
	}

	public void TaskCompleted()
	{
		int completed;
		int total;
		bool isLastTask;

		lock (_lockObject)
		{
			_completedCount++;
			completed = _completedCount;
			total = _totalTasks;
			// A total below one makes the very first completion final; otherwise, with a total of
			// 4, only the fourth call sets completed to 4 and ends the run.
			isLastTask = total < 1 || total == completed;
			if (isLastTask)
			{
				_isFinished = true;
			}
		}

		if (isLastTask)
		{
			// Last task is always dispatched at Send priority.
			// Clear any pending throttled update so it doesn't compete with the final result.
			Dispatcher.UIThread.Post(() =>
			{
				lock (_lockObject) { _progressUpdatePending = false; }
				CompletedTasks = total;
				// Passing total for both values forces the display to 100% regardless of any
				// throttled update still queued.
				UpdateProgressOnUIThread(total, total);
				_finishedDelegate?.Invoke();
				ShouldAutoClose = true;
			}, DispatcherPriority.Send);
			return;
		}

		// Throttle intermediate progress updates to avoid flooding the dispatcher.
		// Schedule one update that reads the latest counts when it fires.
		var now = DateTime.UtcNow;
		bool shouldPost;
		lock (_lockObject)
		{
			// At most one update is queued and posts are at least 50 ms apart, so completions at
			// 0, 20 and 30 ms yield one post; skipped counts still appear because the callback
			// reads the latest values when it runs.
			shouldPost = !_progressUpdatePending && (now - _lastProgressUpdate) >= ProgressUpdateThrottle;
			if (shouldPost)
			{
				_progressUpdatePending = true;
				_lastProgressUpdate = now;
			}
		}

		if (shouldPost)
		{
			Dispatcher.UIThread.Post(() =>
			{
				int latestCompleted, latestTotal;
				lock (_lockObject)
				{
					_progressUpdatePending = false;
					latestCompleted = _completedCount;
					latestTotal = _totalTasks;
				}
				CompletedTasks = latestCompleted;
				UpdateProgressOnUIThread(latestCompleted, latestTotal);
			}, DispatcherPriority.Render);
		}
	}

	private void UpdateProgress()
	{
		int completed;
		int total;
		lock (_lockObject)
		{
			completed = _completedCount;
			total = _totalTasks;
		}
		// Nothing is posted while no tasks are registered, avoiding a division by zero on the UI
		// thread.
		if (total > 0)
		{
			Dispatcher.UIThread.Post(() => UpdateProgressOnUIThread(completed, total), DispatcherPriority.Render);
		}
	}

	private void UpdateProgressOnUIThread(int completed, int total)
	{
		if (total > 0)
		{
			// For example 1 of 3 gives 33.33, shown as "1 / 3 (33%)" with N0 formatting.
			var percentage = (double)completed / total * 100;
			if (!IsIndeterminate) Status = $"{completed} / {total} ({percentage.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)}%)";

			Progress = percentage;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// The token source is disposed here even when it was supplied by the caller.
			_cancelToken?.Dispose();
			_taskList.Clear();
		}
		base.Dispose(disposing);
	}
}

public class FinalizeAction : ReactiveObject
{
	private FinalizeActionStatus _status;
	private string? _detail;

	public int StepNumber { get; }
	public string Name { get; }
	public string Description { get; }

	public FinalizeActionStatus Status
	{
		get => _status;
		set
		{
			this.RaiseAndSetIfChanged(ref _status, value);
			// IsError is computed from the status, so its change must be raised by hand whenever
			// the status is set.
			this.RaisePropertyChanged(nameof(IsError));
		}
	}

	public bool IsError => _status == FinalizeActionStatus.Failed;

	public string? Detail
	{
		get => _detail;
		set => this.RaiseAndSetIfChanged(ref _detail, value);
	}

	public FinalizeAction(int stepNumber, string name, string description)
	{
		StepNumber = stepNumber;
		Name = name;
		Description = description;
	}

	public FinalizeAction(int stepNumber, string name, string description, FinalizeActionStatus status)
		: this(stepNumber, name, description)
	{
		_status = status;
	}
}
