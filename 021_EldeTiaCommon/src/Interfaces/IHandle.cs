namespace EldeTia.Common.Interfaces;

/// <summary>
/// Marker the event aggregator looks for on a subscriber's interfaces.
/// </summary>
public interface IHandle
{
}

public interface IHandle<TMessage> : IHandle
{
    void Handle(TMessage message);
}

/// <summary>
/// This handler returns a Task, so its work can be awaited.
/// </summary>
public interface IHandleWithTask<TMessage> : IHandle
{
    Task Handle(TMessage message);
}
