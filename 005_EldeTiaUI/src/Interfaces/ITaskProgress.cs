/*
 * Holds a set of tasks with a total count and a completion callback, plus a shared token for
 * cancelling them.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTia.UI.Interfaces
{
    public interface ITaskProgress
    {
        Task[] Tasks { get; }

        int TotalTasks { get; }

        void AddTask(Task task);

        void AddTasks(IEnumerable<Task> tasks);

        void TaskCompleted();

        CancellationToken CancellationToken { get; }
    }
}
