// Stands in for Splat.Microsoft.Extensions.DependencyInjection.MicrosoftDependencyResolver: registrations
// without a contract go into the service collection, the ones with a contract into a local table; the
// provider is built on first lookup and built again after a later registration.
using Microsoft.Extensions.DependencyInjection;

namespace Splat.Microsoft.Extensions.DependencyInjection;

public class MicrosoftDependencyResolver(IServiceCollection services) : IDependencyResolver
{
    private readonly Dictionary<(Type, string), List<Func<object?>>> _contracts = new();
    private IServiceProvider? _provider;

    private IServiceProvider Provider => _provider ??= services.BuildServiceProvider();

    public object? GetService(Type? serviceType, string? contract = null) =>
        GetServices(serviceType, contract).LastOrDefault();

    public IEnumerable<object> GetServices(Type? serviceType, string? contract = null)
    {
        serviceType ??= typeof(NullServiceType);
        if (contract is not null)
            return _contracts.TryGetValue((serviceType, contract), out var factories)
                ? factories.Select(f => f()).Where(o => o is not null).Cast<object>().ToList()
                : Enumerable.Empty<object>();
        return Provider.GetServices(serviceType).Where(o => o is not null).Cast<object>();
    }

    public bool HasRegistration(Type? serviceType, string? contract = null)
    {
        serviceType ??= typeof(NullServiceType);
        return contract is not null
            ? _contracts.ContainsKey((serviceType, contract))
            : services.Any(d => d.ServiceType == serviceType);
    }

    public void Register(Func<object?> factory, Type? serviceType, string? contract = null)
    {
        serviceType ??= typeof(NullServiceType);
        if (contract is not null)
        {
            if (!_contracts.TryGetValue((serviceType, contract), out var list))
                _contracts[(serviceType, contract)] = list = new List<Func<object?>>();
            list.Add(factory);
            return;
        }
        services.AddTransient(serviceType, _ => factory()!);
        _provider = null;
    }

    public void UnregisterCurrent(Type? serviceType, string? contract = null)
    {
        serviceType ??= typeof(NullServiceType);
        if (contract is not null)
        {
            if (_contracts.TryGetValue((serviceType, contract), out var list) && list.Count > 0)
                list.RemoveAt(list.Count - 1);
            return;
        }
        var last = services.LastOrDefault(d => d.ServiceType == serviceType);
        if (last is not null) services.Remove(last);
        _provider = null;
    }

    public void UnregisterAll(Type? serviceType, string? contract = null)
    {
        serviceType ??= typeof(NullServiceType);
        if (contract is not null)
        {
            _contracts.Remove((serviceType, contract));
            return;
        }
        foreach (var d in services.Where(d => d.ServiceType == serviceType).ToList())
            services.Remove(d);
        _provider = null;
    }

    public IDisposable ServiceRegistrationCallback(Type serviceType, string? contract, Action<IDisposable> callback) =>
        throw new NotSupportedException("Registration callbacks are not supported by the Microsoft dependency resolver.");

    public void Dispose() => (_provider as IDisposable)?.Dispose();
}
