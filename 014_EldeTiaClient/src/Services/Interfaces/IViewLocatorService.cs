/*
 * Maps view model types to view types; ResolveView may return null.
 */
namespace EldeTia.Client.Services.Interfaces;

public interface IViewLocatorService
{
    Type? ResolveView(Type viewModelType);

    void Register(Type viewModelType, Type viewType);
}
