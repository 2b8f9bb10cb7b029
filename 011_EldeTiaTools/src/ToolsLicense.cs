using EldeTia.LicenseManager;
using EldeTia.LicenseManager.Model;
using Microsoft.Extensions.Logging;

namespace EldeTia.Tools;

/// <summary>
/// Ensures a valid EldeTia license has been registered before any
/// paid tools function runs.
/// </summary>
internal static class ToolsLicense
{
    /// <summary>
    /// Returns true when the currently-registered license permits
    /// paid tools functions. Otherwise tries to install
    /// <paramref name="licenseKey"/> and returns the result.
    /// </summary>
    public static bool Ensure(string? licenseKey, string purpose, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // An already valid registration short-circuits, so a supplied key is ignored and never
        // replaces it.
        var license = License.Instance;
        if (license.IsLicenseValid())
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            logger.LogError("Error: Invalid license key, please provide the license key when {Purpose}", purpose);
            return false;
        }

        // Registers the key as a named licence stamped with the current UTC time; validity is then
        // re-read rather than assumed.
        license.UpdateLicenseDetails(new LicenseDetails
        {
            LicenseKey = licenseKey,
            LicenseModel = LicenseModel.Named,
            UpdatedDateTime = DateTime.UtcNow,
        });

        // The status is logged so the caller sees why the new key was rejected; the failed details
        // stay registered.
        if (!license.IsLicenseValid())
        {
            logger.LogError("Error: Invalid license key: {LicenseStatus}", license.Status);
            return false;
        }

        return true;
    }
}
