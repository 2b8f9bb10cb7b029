/*
 * Tracks how far a group of tasks has come, shows it as a percentage and a status text, and can
 * itself be awaited until the group is done. Each completion comes in through TaskCompleted,
 * either called directly or through Handle when a ProgressEvent arrives. The total is the number
 * of Task objects registered plus a count of anonymous units. When the completed count reaches the
 * total, the Finished callback runs and the internal completion source is set, which releases
 * anyone awaiting the object. Cancelling first cancels the shared token and waits for the
 * registered tasks, then finishes the same way.
 */
namespace EldeTia.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;

    using Catel.Data;
    using Catel.Logging;
    using Catel.MVVM;

    using EldeTia.Core.EventAggregator;
    using EldeTia.UI.Interfaces;

    public class ProgressViewModel : ViewModelBase, ITaskProgress, IHandle<Foundation.ProgressEvent>
    {
        /// <summary>
        ///     Logger
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ProgressViewModel));

        public static readonly PropertyData ProgressProperty = RegisterProperty(nameof(Progress), typeof(double));

        public static readonly PropertyData StatusProperty = RegisterProperty(nameof(Status), typeof(string));

        public static readonly PropertyData IsVisibleProperty = RegisterProperty(nameof(IsVisible), typeof(bool));

        public static readonly PropertyData IsIndeterminateProperty = RegisterProperty(nameof(IsIndeterminate), typeof(bool));

        public static readonly PropertyData IsCancellationRequestedProperty = RegisterProperty(nameof(IsCancellationRequested), typeof(bool));
        
        /// <summary>
        /// Set once all counted work completes or a cancel finishes, so a Finished handler assigned
        /// later can still be run at once.
        /// </summary>
        private bool _isFinished;

        private readonly System.Threading.CancellationTokenSource _cancelToken;

        private int _completedTasks;
        private int _anonymousTasks;
        /// <summary>
        /// Always recomputed as _taskList.Count + _anonymousTasks whenever work is added; for
        /// example, 3 added tasks plus AddAnonymousTask(2) gives 5.
        /// </summary>
        private int _totalTasks;

        /// <summary>
        /// Shared by the Finished setter, the cancel path and TaskCompleted, so a completion and a
        /// handler assignment cannot interleave.
        /// </summary>
        private readonly object _lockObject = new object();

        public delegate void FinishedDelegate();

        public TaskCommand CancelCommand { get; set; }

        public double Progress
        {
            get => GetValue<double>(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        public string Status
        {
            get => GetValue<string>(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        public bool IsVisible
        {
            get => GetValue<bool>(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        public bool IsIndeterminate
        {
            get => GetValue<bool>(IsIndeterminateProperty);
            set
            {
                SetValue(IsIndeterminateProperty, value);
                // While indeterminate, UpdateProgress leaves Status alone, so this text stays and
                // only Progress keeps changing.
                if (value)
                {
                    this.Status = "Working...";
                }
            }
        }

        public bool IsCancellationRequested
        {
            get => GetValue<bool>(IsCancellationRequestedProperty);
            set => SetValue(IsCancellationRequestedProperty, value);
        }

        /// <summary>
        /// Workers read this token to see a cancel; it comes from the source passed to the
        /// constructor.
        /// </summary>
        public CancellationToken CancellationToken => _cancelToken.Token;

        public int CompletedTasks
        {
            get => _completedTasks;
            internal set => _completedTasks = value;
        }

        /// <summary>
        /// Awaiting this object waits until all counted tasks finish or a cancel ends.
        /// </summary>
        private TaskAwaiter _taskAwaiter;

        private readonly TaskCompletionSource<bool> _finishedSource = new TaskCompletionSource<bool>();

        #region Constructors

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
            this.Title = title;
            this.CancelCommand = new TaskCommand(OnCancelExecute);

            _cancelToken = cancellationTokenSource;
            // The awaiter is taken once from the completion source's task, so every await of this
            // object sees the same single completion.
            _taskAwaiter = ((Task)_finishedSource.Task).GetAwaiter();
            // A token source that is already cancelled makes construction throw
            // OperationCanceledException.
            cancellationTokenSource.Token.ThrowIfCancellationRequested();
        }

        #endregion

        /// <summary>
        /// Returns a copy of the list, so callers such as Task.WaitAll get a fixed set of tasks.
        /// </summary>
        public Task[] Tasks => _taskList.ToArray();
        public int TotalTasks
        {
            get => _totalTasks;
            internal set => _totalTasks = value;
        }

        public FinishedDelegate Finished
        {
            get => _finishedDelegate;
            set
            {
                _finishedDelegate = value;
                lock (_lockObject)
                {
                    // A handler assigned after finishing runs right away, under the same lock
                    // TaskCompleted holds while finishing.
                    if (_isFinished)
                    {
                        Finished?.Invoke();
                    }
                }
            }
        }
        private FinishedDelegate _finishedDelegate;
        private List<Task> _taskList = new List<Task>();

        public void AddTask(Task task)
        {
            _taskList.Add(task);
            _totalTasks = _taskList.Count + _anonymousTasks;
            UpdateProgress();
        }

        public void AddTasks(IEnumerable<Task> tasks)
        {
            _taskList.AddRange(tasks);
            _totalTasks = _taskList.Count + _anonymousTasks;
            UpdateProgress();
        }

        public void AddAnonymousTask(int count)
        {
            _anonymousTasks += count;
            _totalTasks = _taskList.Count + _anonymousTasks;
            UpdateProgress();
        }

        public async Task CancelTasksAsync()
        {
            await OnCancelExecute();
        }

        private Task OnCancelExecute()
        {
            // The cancel runs on a thread-pool thread, so Finished may be invoked off the caller's
            // thread.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    lock (_lockObject)
                    {
                        Status = "Cancelling...";
                        IsCancellationRequested = true;
                    }

                    // Cancel(true) lets an exception from a token callback surface at once;
                    // WaitAll throws AggregateException if any task faulted or was cancelled. Both
                    // are logged, so Finished and the completion below still run.
                    _cancelToken.Cancel(true);
                    Task.WaitAll(Tasks);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex);
                }

                // The finished flag is set only when a handler is attached; the completion source
                // is set either way.
                if (Finished != null)
                {
                    _isFinished = true;
                    Finished();
                }

                // TrySetResult leaves the source unchanged if TaskCompleted has already finished
                // it, so a second completion path does nothing.
                _finishedSource.TrySetResult(true);
            });
        }

        public void TaskCompleted()
        {
            lock (_lockObject)
            {
                // Once a cancel has been requested, later completions are not counted.
                if (!IsCancellationRequested)
                {
                    _completedTasks += 1;
                    // A total below 1 finishes on the first completion. Otherwise the count must
                    // reach the total exactly, e.g. the 4th completion of 4.
                    if (TotalTasks < 1 || TotalTasks == _completedTasks)
                    {
                        UpdateProgress();
                        _isFinished = true;
                        Finished?.Invoke();
                        _finishedSource.TrySetResult(true);
                    }
                    else
                    {
                        UpdateProgress();
                    }
                }
            }
        }

        private void UpdateProgress()
        {
            // The TotalTasks guard avoids dividing by zero, and progress stops changing once a
            // cancel is requested.
            if (TotalTasks > 0 && !IsCancellationRequested)
            {
                // For example, 2 of 3 gives 66.67, which "N0" formats as "67%" in the current
                // culture.
                var percentage = ((double)_completedTasks / _totalTasks) * 100;
                if (!this.IsIndeterminate)
                {
                    this.Status = percentage.ToString("N0", CultureInfo.CurrentCulture) + "%";
                }
                this.Progress = percentage;
            }
        }

        /// <summary>
        /// Lets callers write await on the view model itself; the await ends when the completion
        /// source is set.
        /// </summary>
        public TaskAwaiter GetAwaiter()
        {
            return _taskAwaiter;
        }

        public void Handle(Foundation.ProgressEvent message)
        {
            TaskCompleted();
        }
    }
}
