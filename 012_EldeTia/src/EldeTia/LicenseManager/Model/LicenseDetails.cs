namespace EldeTia.LicenseManager.Model;

/// <summary>
/// The licence as a licence server answers it. A key entered by hand fills only LicenseKey,
/// LicenseModel and UpdatedDateTime; the rest comes from the server.
/// </summary>
public class LicenseDetails {
    public string? LicenseId { get; set; }
    public string? LicenseKey { get; set; }
    public LicenseModel LicenseModel { get; set; }
    public string? LicensedTo { get; set; }
    public LicenseType LicenseType { get; set; } = LicenseType.Unlicensed;
    public DateTime ExpiryDate { get; set; }
    /// <summary>
    /// Days a server licence may go unverified.
    /// </summary>
    public int ExpiryDays { get; set; }
    public int GraceDays { get; set; }
    public DateTime UpdatedDateTime { get; set; }
    public string? LatestVersion { get; set; }
}
