/*
 * Contract for applying license details, verifying a license asynchronously, and checking for
 * server-based licensing.
 */
using EldeTia.LicenseManager.Model;

namespace EldeTia.LicenseManager.Services.Interfaces;

public interface ILicenseManagerService {
    bool ApplyLicenseDetails(LicenseDetails licenseDetails);
    Task VerifyLicenseAsync(Action<LicenseDetails> callback);
    bool IsUsingLicenseServer();
}
