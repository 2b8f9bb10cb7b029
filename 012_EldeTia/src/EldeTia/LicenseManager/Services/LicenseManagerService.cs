/*
 * Applies and verifies licence details through the process-wide License instance.
 * ApplyLicenseDetails puts details into memory first and stores them only if the licence then
 * counts as valid. VerifyLicenseAsync reloads the stored details, asks the licence server again
 * for a server licence, and pushes the outcome into License.Instance before calling back.
 */
using EldeTia.Common.Logging;
using EldeTia.LicenseManager.Extensions;
using EldeTia.LicenseManager.Model;
using EldeTia.LicenseManager.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace EldeTia.LicenseManager.Services;

public class LicenseManagerService : ILicenseManagerService {
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    private readonly ILicenseConnectionService _licenseConnectionService;

    public LicenseManagerService(ILicenseConnectionService licenseConnectionService) {
        _licenseConnectionService = licenseConnectionService;
    }

    /// <summary>
    /// Details the licence refuses stay in memory but are not stored, so the saved licence stays
    /// as it was.
    /// </summary>
    public bool ApplyLicenseDetails(LicenseDetails licenseDetails) {
        var license = License.Instance;
        // This must come before the check, because IsLicenseValid reads License.Instance; as a
        // result, refused details still replace the licence in memory.
        license.UpdateLicenseDetails(licenseDetails);

        if (!license.IsLicenseValid()) {
            Log.LogWarning("License details not stored, license status: {Status}", license.Status);
            return false;
        }

        this.SaveLicenseDetails(licenseDetails);
        return true;
    }

    /// <summary>
    /// Loads the stored details; a server licence is verified again with the saved connection, and
    /// on success the answer, stamped now, replaces the stored details.
    /// </summary>
    public async Task VerifyLicenseAsync(Action<LicenseDetails> callback) {
        var licenseDetails = this.LoadLicenseDetails();

        if (licenseDetails?.LicenseModel == LicenseModel.LicenseServer) {
            var connection = new LicenseConnection();
            connection.LoadLicenseConnection();
            var credentials = connection.GetLicenseCredentials();

            if (!string.IsNullOrWhiteSpace(connection.LicenseServerUrl) && credentials != null) {
                var proxy = connection.ProxyServerUrl ?? string.Empty;
                var portSeparator = proxy.LastIndexOf(':');
                var proxyPort = 0;
                // Splits at the last colon: "proxy.local:8080" gives host proxy.local and port
                // 8080; with no colon or a non-numeric tail, the whole string is the host and the
                // port is 0.
                var proxyHost = portSeparator > 0 && int.TryParse(proxy[(portSeparator + 1)..], out proxyPort) ? proxy[..portSeparator] : proxy;

                // On success the answer replaces licenseDetails and is stored with a fresh
                // timestamp, which resets DaysUnverified; a failed check only logs and keeps the
                // loaded details.
                await _licenseConnectionService.TryGetLicenseDetailsAsync(connection.LicenseServerUrl, credentials, proxyHost, proxyPort, connection.GetProxyCredentials(), verified => {
                    verified.UpdatedDateTime = DateTime.Now;
                    licenseDetails = verified;
                    this.SaveLicenseDetails(verified);
                }, exception => Log.LogWarning(exception, "License server verification failed"));
            }
        }

        // Runs for every licence model, so the in-memory licence is refreshed and listeners are
        // notified even for non-server or null details.
        License.Instance.UpdateLicenseDetails(licenseDetails);

        // The callback is skipped when no details were stored or verified.
        if (licenseDetails != null) {
            callback(licenseDetails);
        }
    }

    /// <summary>
    /// Reads the in-memory licence, so the answer reflects the last update rather than what is
    /// stored.
    /// </summary>
    public bool IsUsingLicenseServer() {
        return License.Instance.IsServerLicense;
    }
}
