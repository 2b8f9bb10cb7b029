using EldeTia.Common.Services.Interfaces;

namespace EldeTia.Common.Extensions;

public static class EventAggregatorExtensions
{
    /// <summary>
    /// Handlers run on the calling thread before this returns.
    /// </summary>
    public static void PublishOnCurrentThread(this IEventAggregatorService eventAggregator, object message)
    {
        eventAggregator.Publish(message, action => action());
    }

    /// <summary>
    /// Handlers run on a thread-pool thread; this returns at once.
    /// </summary>
    public static void PublishOnBackgroundThread(this IEventAggregatorService eventAggregator, object message)
    {
        eventAggregator.Publish(message, action => Task.Run(action));
    }

    public static void PublishOnBackgroundThread(this IEventAggregatorService eventAggregator, string ns, object message)
    {
        eventAggregator.Publish(ns, message, action => Task.Run(action));
    }
}
