namespace EldeTia.LicenseManager.Model;

/// <summary>
/// Licence server and proxy settings; both passwords are protected with EncryptionSalt.
/// </summary>
public class LicenseConnection {
    public string? LicenseServerUrl { get; set; }
    public string? LicenseUsername { get; set; }
    public string? LicenseEncryptedPassword { get; set; }
    public string? ProxyServerUrl { get; set; }
    public string? ProxyUsername { get; set; }
    public string? ProxyEncryptedPassword { get; set; }
    public string? EncryptionSalt { get; set; }
}
