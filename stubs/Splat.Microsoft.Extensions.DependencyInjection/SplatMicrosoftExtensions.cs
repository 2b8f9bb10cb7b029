// Stands in for Splat.Microsoft.Extensions.DependencyInjection.SplatMicrosoftExtensions: makes an
// IServiceCollection the Splat locator, so ReactiveUI's own registrations land in the collection.
using Microsoft.Extensions.DependencyInjection;

namespace Splat.Microsoft.Extensions.DependencyInjection;

public static class SplatMicrosoftExtensions
{
    public static void UseMicrosoftDependencyResolver(this IServiceCollection serviceCollection) =>
        Locator.SetLocator(new MicrosoftDependencyResolver(serviceCollection));
}
