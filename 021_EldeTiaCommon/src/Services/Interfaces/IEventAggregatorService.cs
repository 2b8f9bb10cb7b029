/*
 * Publish-subscribe contract in which subscriptions and messages can be scoped by an optional
 * namespace string. Publish takes a marshal delegate that is handed an Action, so the caller
 * decides how and where that action runs.
 */
namespace EldeTia.Common.Services.Interfaces;

public interface IEventAggregatorService
{
    bool HandlerExistsFor(Type messageType);
    bool HandlerExistsFor(string ns, Type messageType);
    void Subscribe(object subscriber);
    void Subscribe(string ns, object subscriber);
    void Unsubscribe(object subscriber);
    void Unsubscribe(string ns, object subscriber);
    void Publish(object message, Action<Action> marshal);
    void Publish(string ns, object message, Action<Action> marshal);
}
