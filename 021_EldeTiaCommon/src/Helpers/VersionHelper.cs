using System.Reflection;

namespace EldeTia.Common.Helpers;

public static class VersionHelper
{
    /// <summary>
    /// The assembly version ("major.minor.build.revision"), or an empty string when there is no assembly.
    /// </summary>
    public static string GetCurrentVersion(Assembly? assembly) =>
        assembly?.GetName().Version?.ToString() ?? string.Empty;
}
