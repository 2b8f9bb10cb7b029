namespace EldeTia.Client.Utils;

/// <summary>
/// Turns a view model type name into a view type name by a naming convention: [UP] is the namespace
/// one level above the view model's, [CURRENT] the view model's namespace, [VM] the view model name
/// without its "ViewModel" suffix, [AS] the assembly.
/// </summary>
public static class ViewModelHelper
{
    public static string ResolveViewByViewModelName(string assembly, string fullViewModelName, string namingConvention)
    {
        var lastDot = fullViewModelName.LastIndexOf('.');
        var currentNamespace = lastDot < 0 ? string.Empty : fullViewModelName[..lastDot];
        var viewModelName = fullViewModelName[(lastDot + 1)..];
        if (viewModelName.EndsWith("ViewModel", StringComparison.Ordinal))
            viewModelName = viewModelName[..^"ViewModel".Length];
        var upDot = currentNamespace.LastIndexOf('.');
        var upNamespace = upDot < 0 ? string.Empty : currentNamespace[..upDot];

        return namingConvention
            .Replace("[AS]", assembly)
            .Replace("[VM]", viewModelName)
            .Replace("[CURRENT]", currentNamespace)
            .Replace("[UP]", upNamespace);
    }
}
