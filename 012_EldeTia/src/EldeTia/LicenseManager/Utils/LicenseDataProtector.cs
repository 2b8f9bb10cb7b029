using EldeTia.Common.Utils;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.LicenseManager.Utils;

/// <summary>
/// Protects licence data with ASP.NET Core data protection (no Windows DPAPI needed); the key ring
/// lives in the application data directory and the salt is a sub-purpose, so a value only
/// unprotects with the salt it was protected with.
/// </summary>
public static class LicenseDataProtector {
    private const string Purpose = "EldeTia.LicenseManager";
    private static readonly Lazy<IDataProtectionProvider> Provider = new(CreateProvider);

    public static string Protect(string plaintext, string salt) {
        return Provider.Value.CreateProtector(Purpose, salt).Protect(plaintext);
    }

    /// <summary>
    /// isLegacy is always false: no earlier protection format is known to this code.
    /// </summary>
    public static string Unprotect(string protectedText, string salt, out bool isLegacy) {
        isLegacy = false;
        return Provider.Value.CreateProtector(Purpose, salt).Unprotect(protectedText);
    }

    private static IDataProtectionProvider CreateProvider() {
        var appData = PathUtils.GetApplicationDataDirectory() ?? throw new InvalidOperationException("The application data directory could not be determined.");
        var services = new ServiceCollection();
        services.AddDataProtection()
            .SetApplicationName("EldeTia")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(appData, "DataProtection-Keys")));
        return services.BuildServiceProvider().GetRequiredService<IDataProtectionProvider>();
    }
}
