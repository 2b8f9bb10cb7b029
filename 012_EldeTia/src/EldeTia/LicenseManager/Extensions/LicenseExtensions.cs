/*
 * Persists license state under the application data directory: license details go into a single
 * protected .lkf file, and server and proxy connection settings go into a JSON file whose
 * passwords are protected one by one. Every load and save first resolves that directory and throws
 * when it can't be found. Loading either store checks the legacy flag from Unprotect and, when it
 * is set, writes the data back through Protect, so older content is rewritten on first read. The
 * credential getters decrypt stored passwords on demand and return null instead of throwing when
 * nothing is stored or decryption fails.
 */
using System.Net;
using System.Text.Json;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.LicenseManager.Model;
using EldeTia.LicenseManager.Services;
using EldeTia.LicenseManager.Utils;
using Microsoft.Extensions.Logging;

namespace EldeTia.LicenseManager.Extensions;

public static class LicenseExtensions {
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Reads accept property names in any casing; writes use the serializer defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private const string ConnectionFileName = "LicenseConnectionProperties.json";

    public static LicenseDetails? LoadLicenseDetails(this LicenseManagerService licenseManagerService) {
        var appData = RequireApplicationDataDirectory();
        Log.LogDebug("License data directory: {Directory}", appData);
        // Only the first .lkf file returned is used; any others in the directory are ignored.
        var licenseFile = new DirectoryInfo(appData).GetFilesByExtensions(".lkf").FirstOrDefault();

        if (licenseFile == null || !licenseFile.Exists) {
            Log.LogDebug("No license file found in {Directory}", appData);
            return null;
        }

        Log.LogDebug("Found license file: {LicenseFile}", licenseFile.FullName);
        var licenseFileContent = File.ReadAllText(licenseFile.FullName);
        // The base name is the key argument to Unprotect, so it must match the name the content
        // was protected with; renaming the file breaks that pairing.
        var licenseFileName = Path.GetFileNameWithoutExtension(licenseFile.Name);

        // A file holding the JSON literal null yields null, which is returned without migration.
        var licenseDetails = JsonSerializer.Deserialize<LicenseDetails>(LicenseDataProtector.Unprotect(licenseFileContent, licenseFileName, out var isLegacy), JsonOptions);
        Log.LogDebug("Deserialized LicenseDetails: LicenseId={LicenseId}, LicenseModel={Model}, ExpiryDays={ExpiryDays}",
            licenseDetails?.LicenseId,
            licenseDetails?.LicenseModel,
            licenseDetails?.ExpiryDays);

        // Re-saving finds this same first .lkf file, reuses its base name and overwrites it with
        // content from Protect.
        if (isLegacy && licenseDetails != null) {
            Log.LogInformation("Migrating license file {LicenseFile} to DPAPI protection", licenseFile.FullName);
            licenseManagerService.SaveLicenseDetails(licenseDetails);
        }

        return licenseDetails;
    }

    public static void SaveLicenseDetails(this LicenseManagerService licenseManagerService, LicenseDetails licenseDetails) {
        var appData = RequireApplicationDataDirectory();

        var directoryInfo = new DirectoryInfo(appData);
        if (!directoryInfo.Exists) {
            Directory.CreateDirectory(appData);
        }

        // Reusing an existing file keeps a single license file in the directory instead of adding
        // one per save.
        var fileInfo = directoryInfo.GetFilesByExtensions(".lkf").FirstOrDefault();
        string licenseFileName;

        if (fileInfo != null && fileInfo.Exists) {
            licenseFileName = Path.GetFileNameWithoutExtension(fileInfo.Name);
        } else {
            // New files are named by hashing UpdatedDateTime formatted to the second, so two
            // details with the same timestamp map to the same name.
            licenseFileName = SecurityUtils.CalculateMD5Hash(licenseDetails.UpdatedDateTime.ToString("yyyyMMddHHmmss"));
        }

        // The file name is passed as the key argument, keeping the content paired with the name
        // that LoadLicenseDetails later reads it with.
        var protectedContent = LicenseDataProtector.Protect(JsonSerializer.Serialize(licenseDetails), licenseFileName);

        File.WriteAllText(Path.Combine(appData, licenseFileName + ".lkf"), protectedContent);
    }

    private static string RequireApplicationDataDirectory() {
        // Callers rely on this throwing rather than handing a null path to DirectoryInfo or
        // Path.Combine.
        return PathUtils.GetApplicationDataDirectory() ?? throw new InvalidOperationException("The application data directory could not be determined.");
    }

    /// <summary>
    /// Fills the given instance in place; with no file, or a file that deserializes to null, the
    /// instance keeps its current values.
    /// </summary>
    public static void LoadLicenseConnection(this LicenseConnection licenseConnection) {
        var appData = RequireApplicationDataDirectory();
        var fileInfo = new FileInfo(Path.Combine(appData, ConnectionFileName));

        if (!fileInfo.Exists) {
            return;
        }

        Log.LogDebug("Loading license connection from: {File}", fileInfo.FullName);
        var saved = JsonSerializer.Deserialize<LicenseConnection>(File.ReadAllText(fileInfo.FullName), JsonOptions);
        if (saved == null) {
            return;
        }

        // The salt is copied along with the passwords because both stored passwords were protected
        // with it.
        licenseConnection.EncryptionSalt = saved.EncryptionSalt;
        licenseConnection.LicenseUsername = saved.LicenseUsername;
        licenseConnection.LicenseEncryptedPassword = saved.LicenseEncryptedPassword;
        licenseConnection.LicenseServerUrl = saved.LicenseServerUrl;
        licenseConnection.ProxyEncryptedPassword = saved.ProxyEncryptedPassword;
        licenseConnection.ProxyUsername = saved.ProxyUsername;
        licenseConnection.ProxyServerUrl = saved.ProxyServerUrl;

        // The whole instance is rewritten only when at least one password was legacy and was
        // re-protected.
        if (TryMigrateConnectionPasswords(licenseConnection)) {
            Log.LogInformation("Migrating license connection file {File} to DPAPI protection", fileInfo.FullName);
             File.WriteAllText(fileInfo.FullName, JsonSerializer.Serialize(licenseConnection));
        }
    }

    private static bool TryMigrateConnectionPasswords(LicenseConnection licenseConnection) {
        var changed = false;
        // changed is shared by reference across both calls, so either password alone triggers the
        // rewrite.
        licenseConnection.LicenseEncryptedPassword = ReprotectIfLegacy(licenseConnection.LicenseEncryptedPassword, licenseConnection.EncryptionSalt, ref changed);
        licenseConnection.ProxyEncryptedPassword = ReprotectIfLegacy(licenseConnection.ProxyEncryptedPassword, licenseConnection.EncryptionSalt, ref changed);
        return changed;
    }

    /// <summary>
    /// Returns the input unchanged when it is empty or whitespace, when the salt is null, when the
    /// value isn't legacy, or when Unprotect or Protect throws; only a successful re-protection
    /// sets changed.
    /// </summary>
    private static string? ReprotectIfLegacy(string? encrypted, string? salt, ref bool changed) {
        if (string.IsNullOrWhiteSpace(encrypted) || salt == null) {
            return encrypted;
        }

        try {
            var plaintext = LicenseDataProtector.Unprotect(encrypted, salt, out var legacy);
            if (!legacy) {
                return encrypted;
            }

            changed = true;
            return LicenseDataProtector.Protect(plaintext, salt);
        } catch (Exception exception) {
            Log.LogWarning(exception, "Failed to migrate encrypted credential; leaving as-is");
            return encrypted;
        }
    }

    public static void SaveLicenseConnection(this LicenseConnection licenseConnection, NetworkCredential licenseCredential, NetworkCredential? proxyCredential) {
        // A fresh salt is made on every save, so both passwords are protected again with it and
        // replace any older values together.
        licenseConnection.EncryptionSalt = SecurityUtils.CalculateMD5Hash(DateTime.Now.ToString("yyyyMMddHHmmss"));
        var appData = RequireApplicationDataDirectory();

        if (!Directory.Exists(appData)) {
            Directory.CreateDirectory(appData);
        }

        var fileInfo = new FileInfo(Path.Combine(appData, ConnectionFileName));

        licenseConnection.LicenseUsername = licenseCredential.UserName;
        licenseConnection.LicenseEncryptedPassword = LicenseDataProtector.Protect(licenseCredential.Password, licenseConnection.EncryptionSalt);

        if (proxyCredential != null) {
            licenseConnection.ProxyUsername = proxyCredential.UserName;
            licenseConnection.ProxyEncryptedPassword = LicenseDataProtector.Protect(proxyCredential.Password, licenseConnection.EncryptionSalt);
        } else {
            licenseConnection.ProxyUsername = null;
            licenseConnection.ProxyEncryptedPassword = null;
        }

        // The server URLs aren't set here; whatever the instance already holds is written with the
        // credentials.
        var liceseConnectionContent = JsonSerializer.Serialize(licenseConnection);
        File.WriteAllText(fileInfo.FullName, liceseConnectionContent);
    }

    /// <summary>
    /// Returns null when no password or salt is stored, or when decryption throws; the legacy flag
    /// isn't acted on here, because migration happens in LoadLicenseConnection.
    /// </summary>
    public static NetworkCredential? GetLicenseCredentials(this LicenseConnection licenseConnection) {
        if (string.IsNullOrWhiteSpace(licenseConnection.LicenseEncryptedPassword) || licenseConnection.EncryptionSalt == null) {
            Log.LogDebug("No encrypted license password stored, skipping credential decryption");
            return null;
        }

        try {
            Log.LogDebug("Decrypting license credentials for user: {Username}", licenseConnection.LicenseUsername);
            var decryptedPassword = LicenseDataProtector.Unprotect(licenseConnection.LicenseEncryptedPassword, licenseConnection.EncryptionSalt, out var isLegacy);

            // A missing username becomes an empty string.
            return new NetworkCredential {
                UserName = licenseConnection.LicenseUsername ?? string.Empty,
                SecurePassword = EncryptUtils.ConvertToSecureString(decryptedPassword)
            };
        } catch (Exception exception) {
            Log.LogError(exception, "Failed to decrypt license credentials");
            return null;
        }
    }

    /// <summary>
    /// Mirrors GetLicenseCredentials for the proxy fields, decrypting with the same shared salt.
    /// </summary>
    public static NetworkCredential? GetProxyCredentials(this LicenseConnection licenseConnection) {
        if (string.IsNullOrWhiteSpace(licenseConnection.ProxyEncryptedPassword) || licenseConnection.EncryptionSalt == null) {
            Log.LogDebug("No encrypted proxy password stored, skipping proxy credential decryption");
            return null;
        }

        try {
            Log.LogDebug("Decrypting proxy credentials for user: {Username}", licenseConnection.ProxyUsername);
            var decryptedPassword = LicenseDataProtector.Unprotect(licenseConnection.ProxyEncryptedPassword, licenseConnection.EncryptionSalt, out var isLegacy);

            return new NetworkCredential {
                UserName = licenseConnection.ProxyUsername ?? string.Empty,
                SecurePassword = EncryptUtils.ConvertToSecureString(decryptedPassword)
            };
        } catch (Exception exception) {
            Log.LogError(exception, "Failed to decrypt proxy credentials");
            return null;
        }
    }
}
