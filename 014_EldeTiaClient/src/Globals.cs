using System.Reflection;

namespace EldeTia.Client;

/// <summary>
/// Global application constants and configuration values.
/// </summary>
public static class Globals
{
    /// <summary>
    /// The internal application name used for common folders (e.g. %appdata%/EldeTiaV3).
    /// </summary>
    public const string ApplicationName = "EldeTiaV3";

    /// <summary>
    /// The user-facing display name for the IDE.
    /// </summary>
    public const string DisplayName = "EldeTia";

    /// <summary>
    /// The InformationalVersion attribute value of the entry assembly, or an empty string when it is missing.
    /// </summary>
    public static readonly string InformationalVersion = (Assembly.GetEntryAssembly() ?? throw new InvalidOperationException()).GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;

    /// <summary>
    /// The application version (e.g. 4.x.y) retrieved from the AssemblyInformationalVersionAttribute with the build metadata suffix (+sha) removed.
    /// </summary>
    public static readonly string Version = GetDisplayVersion(InformationalVersion);

    /// <summary>
    /// Strips the build-metadata suffix (e.g. "4.2.1-dev+abc123" → "4.2.1-dev") so headers,
    /// status bars, and version dialogs only show the version users care about — not the SHA.
    /// </summary>
    private static string GetDisplayVersion(string informationalVersion)
    {
        // Everything after the first '+' is dropped; a string without '+' is returned as it is,
        // and an empty attribute value gives an empty version.
        var plusIndex = informationalVersion.IndexOf('+');
        return plusIndex >= 0 ? informationalVersion[..plusIndex] : informationalVersion;
    }

    /// <summary>
    /// Copyright text
    /// </summary>
    public static string Copyright => "Copyright © Vendor Software Ltd, All rights reserved.";

    /// <summary>
    /// URL of the EldeTia license server.
    /// </summary>
    public static string LicenseServerUrl => "https://licensekey.vendor.example/v1";

    /// <summary>
    /// URL where users can register for EldeTia.
    /// </summary>
    public static string UserRegistrationUrl => "https://users.vendor.example/register";
}
