/*
 * Reports whether a type is generic, read through its reflection TypeInfo.
 */
using System.Reflection;

namespace EldeTia.Common.Extensions;

public static class TypeExtensions
{
    public static bool IsGenericTypeEx(this Type type)
    {
        return type.GetTypeInfo().IsGenericType;
    }
}
