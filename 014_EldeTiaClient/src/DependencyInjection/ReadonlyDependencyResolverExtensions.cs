/*
 * Adds a strict lookup to Splat resolvers: GetRequiredService returns the resolved service, or
 * throws InvalidOperationException naming the type when resolution yields null.
 */
using Splat;

namespace EldeTia.Client.DependencyInjection;

static class ReadonlyDependencyResolverExtensions
{
    public static TService GetRequiredService<TService>(this IReadonlyDependencyResolver resolver)
    {
        var service = resolver.GetService<TService>();
        if (service is not null)
            return service;

        throw new InvalidOperationException($"Failed to resolve object of type {typeof(TService)}");
    }
}
