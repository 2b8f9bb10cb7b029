/*
 * Attaches a fault-only continuation that logs each exception of the task, with nested
 * AggregateExceptions flattened; the call returns at once and never rethrows.
 */
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;

namespace EldeTia.Common.Threading;

public static class TaskExtensions
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    public static void LogExceptions(this Task task)
    {
        task.ContinueWith(t =>
        {
            if (t.Exception != null)
            {
                foreach (Exception e in t.Exception.Flatten().InnerExceptions)
                {
                    Log.LogError(e, "Task exception occurred");
                }
            }
        },
        TaskContinuationOptions.OnlyOnFaulted);
    }
}
