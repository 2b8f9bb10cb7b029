/*
 * Registers view models by reflection as transient services.
 */
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.Client.Extensions;

internal static class ServiceCollectionExtensions
{
    public static void RegisterViewModels(this ServiceCollection serviceCollection)
    {
        // Scans only the executing assembly for concrete classes whose name ends in "ViewModel";
        // each gets a transient registration, so every resolve builds a new instance.
        var viewModelTypes =
            Assembly.GetExecutingAssembly()
            .GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && t.Name.EndsWith("ViewModel"));

        foreach (var type in viewModelTypes)
        {
            serviceCollection.AddTransient(type);
        }
    }
}
