using System;
using System.Reflection;


namespace EldeTia.Client.Extensions;

/// <summary>
/// Extension methods for Type
/// </summary>
public static class TypeExtensions
{
    /// <summary>
    /// Gets the constructor for a type that takes the specified parameter types
    /// </summary>
    /// <param name="type"></param>
    /// <param name="parameterTypes"></param>
    /// <returns></returns>
    public static ConstructorInfo? GetConstructorEx(this Type type, Type[] parameterTypes)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(parameterTypes);

        try
        {
            // First try exact match
            var exactMatch = type.GetConstructor(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                parameterTypes,
                null);

            if (exactMatch != null)
                return exactMatch;

            // Then try to find constructor with matching parameter count
            var constructors = type.GetConstructors(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            // Fallback: the first constructor whose parameters each accept the given types by
            // assignment; order follows reflection, so with several candidates the chosen one is
            // not guaranteed.
            foreach (var ctor in constructors)
            {
                var ctorParams = ctor.GetParameters();
                if (ctorParams.Length == parameterTypes.Length)
                {
                    // Check if all parameter types are compatible
                    bool allMatch = true;
                    for (int i = 0; i < ctorParams.Length; i++)
                    {
                        var ctorParamType = ctorParams[i].ParameterType;
                        var providedType = parameterTypes[i];

                        // A derived or implementing type matches a base parameter, e.g. a string
                        // given for an object parameter.
                        if (!ctorParamType.IsAssignableFrom(providedType))
                        {
                            allMatch = false;
                            break;
                        }
                    }

                    if (allMatch)
                        return ctor;
                }
            }

            return null; // No suitable constructor found
        }
        catch (Exception ex)
        {
            // Failures are written only to debug output, so release builds hide them.
            System.Diagnostics.Debug.WriteLine($"Error getting constructor: {ex.Message}");
            return null;
        }
    }
}
