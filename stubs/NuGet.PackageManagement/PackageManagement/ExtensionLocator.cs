// Stands in for NuGet's ExtensionLocator (shipped in NuGet.CommandLine, not a library): finds extensions and
// credential provider programs in the paths of NUGET_EXTENSIONS_PATH / NUGET_CREDENTIALPROVIDERS_PATH and under
// <LocalAppData>/NuGet.
using NuGet.Configuration;

namespace NuGet.PackageManagement;

public class ExtensionLocator : IExtensionLocator
{
    public IEnumerable<string> FindExtensions() => Find("NUGET_EXTENSIONS_PATH", "Commands", "*.dll");

    public IEnumerable<string> FindCredentialProviders() => Find("NUGET_CREDENTIALPROVIDERS_PATH", "CredentialProviders", "CredentialProvider*.exe");

    private static List<string> Find(string variable, string folder, string pattern)
    {
        var paths = (Environment.GetEnvironmentVariable(variable) ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NuGet", folder));

        return [.. paths.Where(Directory.Exists)
            .SelectMany(p => Directory.EnumerateFiles(p, pattern, SearchOption.AllDirectories))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }
}
