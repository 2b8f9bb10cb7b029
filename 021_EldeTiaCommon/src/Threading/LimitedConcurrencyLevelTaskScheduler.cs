namespace EldeTia.Common.Threading;

/// <summary>
/// Runs tasks FIFO on thread-pool threads, with never more than maxDegreeOfParallelism running at
/// once.
/// </summary>
public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
{
    // Indicates whether the current thread is processing work items.
    [ThreadStatic]
    private static bool _currentThreadIsProcessingItems;

    // The list of tasks to be executed
    private readonly LinkedList<Task> _tasks = new LinkedList<Task>(); // protected by lock(_tasks)

    // The maximum concurrency level allowed by this scheduler.
    private readonly int _maxDegreeOfParallelism;

    // The number of delegates currently queued or running to process tasks.
    private int _delegatesQueuedOrRunning;

    public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
    {
        if (maxDegreeOfParallelism < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
        }
        _maxDegreeOfParallelism = maxDegreeOfParallelism;
    }

    // Queues a task to the scheduler.
    protected override void QueueTask(Task task)
    {
        // Add the task to the list of tasks to be processed. If there aren't enough
        // delegates currently queued or running to process tasks, schedule another.
        lock (_tasks)
        {
            _tasks.AddLast(task);
            // The counter tracks pool work items, not tasks. A new one starts only below the
            // limit; the existing ones drain the list.
            if (_delegatesQueuedOrRunning < _maxDegreeOfParallelism)
            {
                ++_delegatesQueuedOrRunning;
                NotifyThreadPoolOfPendingWork();
            }
        }
    }

    // Queues a task to the thread pool to be picked up by a worker thread.
    private void NotifyThreadPoolOfPendingWork()
    {
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            // Marks this pool thread so inlining is allowed only on threads already counted toward
            // the limit.
            _currentThreadIsProcessingItems = true;
            try
            {
                while (true)
                {
                    Task? item;
                    lock (_tasks)
                    {
                        if (_tasks.First == null)
                        {
                            // Decremented under the same lock as the empty check. A task queued
                            // concurrently is either seen here or makes QueueTask start a new
                            // worker.
                            --_delegatesQueuedOrRunning;
                            break;
                        }
                        item = _tasks.First.Value;
                        _tasks.RemoveFirst();
                    }

                    // Executing task normally
                    TryExecuteTask(item);
                }
            }
            finally
            {
                _currentThreadIsProcessingItems = false;
            }
        }, null);
    }

    // Attempts to execute the specified task inline.
    protected sealed override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
    {
        // Only permit inlining if the current thread is already processing items
        if (!_currentThreadIsProcessingItems) return false;

        // If this task was previously queued then we need to unqueue it first
        if (taskWasPreviouslyQueued)
        {
            // Removing it first keeps a worker from running the same task a second time.
            return TryDequeue(task) && TryExecuteTask(task);
        }

        // Otherwise just run the task
        return TryExecuteTask(task);
    }

    // Attempts to remove a previously scheduled task from the scheduler.
    protected sealed override bool TryDequeue(Task task)
    {
        lock (_tasks)
        {
            return _tasks.Remove(task);
        }
    }

    // Gets the maximum concurrency level supported by this scheduler.
    public sealed override int MaximumConcurrencyLevel { get { return _maxDegreeOfParallelism; } }

    // Gets an enumerable of the tasks currently scheduled on this scheduler.
    protected sealed override IEnumerable<Task> GetScheduledTasks()
    {
        bool lockTaken = false;
        try
        {
            // Does not block. When another thread holds the lock, this throws
            // NotSupportedException instead of waiting.
            Monitor.TryEnter(_tasks, ref lockTaken);
            if (lockTaken) return _tasks;
            throw new NotSupportedException();
        }
        finally
        {
            if (lockTaken) Monitor.Exit(_tasks);
        }
    }
}
