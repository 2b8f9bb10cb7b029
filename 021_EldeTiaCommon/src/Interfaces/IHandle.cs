namespace EldeTia.Common.Interfaces;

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
