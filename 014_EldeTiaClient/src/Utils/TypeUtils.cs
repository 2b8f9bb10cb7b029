namespace EldeTia.Client.Utils;

/// <summary>
/// Splits and joins assembly-qualified type names ("Namespace.Type, Assembly, Version=..."). Commas inside
/// generic brackets belong to the type name.
/// </summary>
public static class TypeUtils
{
    /// <summary>"Ns.Type, Assembly, Version=1.0, ..." becomes "Ns.Type, Assembly".</summary>
    public static string GetTypeNameWithAssembly(string fullTypeName)
    {
        var typeName = GetTypeName(fullTypeName);
        var assemblyName = GetAssemblyName(fullTypeName);
        return assemblyName == null ? typeName : FormatType(assemblyName, typeName);
    }

    /// <summary>The assembly part, without version, culture or key; null when the name has none.</summary>
    public static string? GetAssemblyName(string fullTypeName)
    {
        var split = SplitIndex(fullTypeName);
        if (split < 0) return null;
        return fullTypeName[(split + 1)..].Split(',')[0].Trim();
    }

    public static string GetTypeName(string fullTypeName)
    {
        var split = SplitIndex(fullTypeName);
        return (split < 0 ? fullTypeName : fullTypeName[..split]).Trim();
    }

    public static string FormatType(string assembly, string type) => $"{type}, {assembly}";

    private static int SplitIndex(string name)
    {
        var depth = 0;
        for (var i = 0; i < name.Length; i++)
        {
            switch (name[i])
            {
                case '[': depth++; break;
                case ']': depth--; break;
                case ',' when depth == 0: return i;
            }
        }
        return -1;
    }
}
