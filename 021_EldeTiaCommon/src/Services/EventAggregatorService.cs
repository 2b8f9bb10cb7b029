/*
 * Routes published messages to subscribers according to the message types they declare through
 * generic IHandle interfaces, using either one global list or separate lists keyed by a namespace
 * string. Subscribers are held only through weak references, so a garbage-collected subscriber
 * makes its Handler report dead and is dropped after the next publish reaches it. Each publish
 * copies the relevant list under a lock, then passes delivery to the caller's marshal action,
 * which decides where and when handlers run. Dead handlers are removed inside that action, again
 * under the lock. Subscribe, unsubscribe and dead-handler removal all change a collection only
 * while holding a lock on it.
 */
using EldeTia.Common.Extensions;
using EldeTia.Common.Services.Interfaces;
using System.Reflection;
using EldeTia.Common.Interfaces;

namespace EldeTia.Common.Services;

public class EventAggregatorService : IEventAggregatorService
{
    /// <summary>
    /// Handlers for global publishing, at most one per subscriber instance.
    /// </summary>
    private readonly List<Handler> _typeHandlers = [];
    /// <summary>
    /// The entry for a namespace is created on its first subscribe and removed when an unsubscribe
    /// leaves its list empty.
    /// </summary>
    private readonly Dictionary<string, List<Handler>> _nsTypeHandlers = new();

    public bool HandlerExistsFor(Type messageType)
    {
        // A subscriber registered for a base message type also counts for derived message types,
        // because the check uses IsAssignableFrom; collected subscribers are ignored.
        return _typeHandlers.Any(handler => handler.Handles(messageType) && !handler.IsDead);
    }

    public bool HandlerExistsFor(string ns, Type messageType)
    {
        return _nsTypeHandlers.TryGetValue(ns, out var list) && list.Any(handler => handler.Handles(messageType) && !handler.IsDead);
    }

    public virtual void Subscribe(object subscriber)
    {
        ArgumentNullException.ThrowIfNull(subscriber, nameof(subscriber));

        lock (_typeHandlers)
        {
            // Duplicates are detected by reference, so subscribing the same object a second time
            // does nothing.
            if (_typeHandlers.Any(x => x.Matches(subscriber))) return;

            _typeHandlers.Add(new Handler(subscriber));
        }
    }

    public virtual void Subscribe(string ns, object subscriber)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ns, nameof(ns));
        ArgumentNullException.ThrowIfNull(subscriber, nameof(subscriber));

        lock (_nsTypeHandlers)
        {
            if (_nsTypeHandlers.TryGetValue(ns, out var handlers))
            {
                if (handlers.Any(x => x.Matches(subscriber))) return;
                handlers.Add(new Handler(subscriber));
            }
            else
            {
                handlers = [];
                _nsTypeHandlers.Add(ns, handlers);
                handlers.Add(new Handler(subscriber));
            }
        }
    }

    public virtual void Unsubscribe(string ns, object subscriber)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ns, nameof(ns));
        ArgumentNullException.ThrowIfNull(subscriber, nameof(subscriber));

        lock (_nsTypeHandlers)
        {
            if (_nsTypeHandlers.TryGetValue(ns, out var handlers))
            {
                var handler = handlers.FirstOrDefault(x => x.Matches(subscriber));
                if (handler != null)
                {
                    handlers.Remove(handler);
                }

                // The empty check also runs when no handler matched, so an already empty list is
                // removed as well.
                if (handlers.Count == 0)
                {
                    _nsTypeHandlers.Remove(ns);
                }
            }
        }
    }

    public virtual void Unsubscribe(object subscriber)
    {
        ArgumentNullException.ThrowIfNull(subscriber, nameof(subscriber));

        lock (_typeHandlers)
        {
            var matches = _typeHandlers.FirstOrDefault(x => x.Matches(subscriber));
            if (matches != null) 
                _typeHandlers.Remove(matches);
        }
    }

    /// <summary>
    /// Called with the subscriber and any non-null value returned by one of its Handle methods; the
    /// default discards it.
    /// </summary>
    public static readonly Action<object, object> HandlerResultProcessing = (_, _) => {
        // do nothing with the result by default.
    };

    public virtual void Publish(object message, Action<Action> marshal)
    {
        ArgumentNullException.ThrowIfNull(message, nameof(message));
        ArgumentNullException.ThrowIfNull(marshal, nameof(marshal));

        Handler[] toNotify;
        lock (_typeHandlers)
        {
            // Copying lets handlers subscribe or unsubscribe while a publish is running, and keeps
            // the lock from being held while handlers execute.
            toNotify = _typeHandlers.ToArray();
        }

        marshal(() =>
        {
            var messageType = message.GetType();
            // ToList forces every handler to run exactly once before any removal, because Where
            // alone is lazy.
            var dead = toNotify.Where(handler => !handler.Handle(messageType, message)).ToList();

            if (dead.Any())
            {
                lock (_typeHandlers)
                {
                    dead.Apply(x => _typeHandlers.Remove(x));
                }
            }
        });
    }

    public virtual void Publish(string ns, object message, Action<Action> marshal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ns, nameof(ns));
        ArgumentNullException.ThrowIfNull(message, nameof(message));
        ArgumentNullException.ThrowIfNull(marshal, nameof(marshal));

        // Starts empty, so a namespace nobody has subscribed to still runs marshal but notifies no
        // one.
        Handler[] toNotify = [];
        lock (_nsTypeHandlers)
        {
            if (_nsTypeHandlers.TryGetValue(ns, out var handlers))
            {
                toNotify = handlers.ToArray();
            }
        }

        marshal(() =>
        {
            var messageType = message.GetType();
            var dead = toNotify.Where(handler => !handler.Handle(messageType, message)).ToList();

            if (dead.Any())
            {
                lock (_nsTypeHandlers)
                {
                    // The namespace may have been removed since the copy was taken, so it is
                    // looked up again.
                    if (_nsTypeHandlers.TryGetValue(ns, out var handlers))
                        dead.Apply(x => handlers.Remove(x));
                }
            }
        });
    }

    /// <summary>
    /// Wraps one subscriber and maps each message type it handles to the matching Handle method,
    /// resolved once at construction.
    /// </summary>
    private sealed class Handler
    {
        private readonly WeakReference _reference;
        public bool IsDead => _reference.Target is null;
        private readonly Dictionary<Type, MethodInfo> _supportedHandlers = new();

        public Handler(object handler)
        {
            _reference = new WeakReference(handler);
            var interfaces = handler.GetType().GetInterfaces().Where(x =>
                typeof(IHandle).IsAssignableFrom(x) && x.IsGenericTypeEx());

            foreach (var handleInterface in interfaces)
            {
                // The first generic argument is treated as the message type; an interface without
                // a public Handle method taking that type is skipped.
                var type = handleInterface.GetGenericArguments()[0];
                var method = handleInterface.GetMethod("Handle", [type]);
                if (method != null) _supportedHandlers[type] = method;
            }
        }

        public bool Matches(object instance)
        {
            return _reference.Target == instance;
        }

        public bool Handle(Type messageType, object message)
        {
            var target = _reference.Target;
            if (target == null) return false;

            // One message can invoke several methods; for example, a subscriber that handles both
            // a base type and a derived type receives two calls for a derived message.
            foreach (var kvp in _supportedHandlers.Where(kvp => kvp.Key.IsAssignableFrom(messageType)))
            {
                var result = kvp.Value.Invoke(target, [message]);
                if (result != null) HandlerResultProcessing(target, result);
            }

            // Returns true even when no method matched; false only means the target has been
            // collected.
            return true;
        }

        public bool Handles(Type messageType)
        {
            return _supportedHandlers.Any(pair => pair.Key.IsAssignableFrom(messageType));
        }
    }
}
