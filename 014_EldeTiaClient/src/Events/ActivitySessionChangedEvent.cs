/*
 * Wraps one IActivitySession in a message; the reference is stored once by the constructor and
 * only exposed read-only afterwards.
 */
using EldeTia.Common.Interfaces;

namespace EldeTia.Client.Events;

public class ActivitySessionChangedEvent
{
    private readonly IActivitySession _activitySession;
    public ActivitySessionChangedEvent(IActivitySession activitySession)
    {
        _activitySession = activitySession;
    }

    public IActivitySession ActivitySession => _activitySession;
}
