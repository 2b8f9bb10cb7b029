// Stands in for Catel.IoC.ServiceLocator (Catel.Core package): a process-wide registry of services. A type
// registration is built once, on first resolve, through its greediest constructor whose parameters all resolve.
namespace Catel.IoC;

public class ServiceLocator : IServiceLocator
{
    private readonly object _lock = new();
    private readonly Dictionary<Type, Func<object>> _factories = new();

    public static IServiceLocator Default { get; } = new ServiceLocator();

    public void RegisterType<TService, TServiceImplementation>(RegistrationType registrationType = RegistrationType.Singleton, bool registerIfAlreadyRegistered = true)
        where TServiceImplementation : TService
    {
        lock (_lock)
        {
            if (!registerIfAlreadyRegistered && _factories.ContainsKey(typeof(TService))) return;

            var instance = new Lazy<object>(() => Create(typeof(TServiceImplementation)));
            _factories[typeof(TService)] = () => instance.Value;
        }
    }

    public void RegisterInstance<TService>(TService instance)
    {
        lock (_lock)
        {
            _factories[typeof(TService)] = () => instance;
        }
    }

    public TService ResolveType<TService>() => (TService)Resolve(typeof(TService));

    private object Resolve(Type type)
    {
        Func<object> factory;
        lock (_lock)
        {
            _factories.TryGetValue(type, out factory);
        }

        if (factory == null) throw new InvalidOperationException($"The type '{type.FullName}' is not registered");
        return factory();
    }

    private bool IsRegistered(Type type)
    {
        lock (_lock)
        {
            return _factories.ContainsKey(type);
        }
    }

    private object Create(Type type)
    {
        var constructor = type.GetConstructors()
            .Where(c => c.GetParameters().All(p => IsRegistered(p.ParameterType)))
            .OrderByDescending(c => c.GetParameters().Length)
            .FirstOrDefault()
            ?? throw new InvalidOperationException($"No constructor of '{type.FullName}' can be satisfied");

        return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
    }
}
