// Stands in for Catel.IoC.IServiceLocator (Catel.Core package): only the members 023 calls.
namespace Catel.IoC;

public interface IServiceLocator
{
    void RegisterType<TService, TServiceImplementation>(RegistrationType registrationType = RegistrationType.Singleton, bool registerIfAlreadyRegistered = true)
        where TServiceImplementation : TService;

    void RegisterInstance<TService>(TService instance);

    TService ResolveType<TService>();
}
