using System.ComponentModel;
using EldeTia.Common.Logging;
using EldeTia.LicenseManager.Extensions;
using EldeTia.LicenseManager.Model;
using EldeTia.LicenseManager.Services;
using Microsoft.Extensions.Logging;

namespace EldeTia.LicenseManager;

/// <summary>
/// The licence of the running process, loaded from the stored details on first access. It rests
/// only on what a licence server answered (LicenseId, licensee, expiry); details holding just a
/// key carry none of that and stay invalid.
/// </summary>
public sealed class License : INotifyPropertyChanged {
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    private static readonly Lazy<License> LazyInstance = new(() => new License());

    private License() {
        try {
            LicenseDetails = new LicenseManagerService(new LicenseConnectionService()).LoadLicenseDetails();
        } catch (Exception exception) {
            Log.LogWarning(exception, "The stored license could not be read");
        }
    }

    public static License Instance => LazyInstance.Value;

    public event PropertyChangedEventHandler? PropertyChanged;

    public LicenseDetails? LicenseDetails { get; private set; }

    public string LicensedTo => LicenseDetails?.LicensedTo ?? string.Empty;

    public LicenseType LicenseType => LicenseDetails?.LicenseType ?? LicenseType.Unlicensed;

    public DateTime ExpiryDate => LicenseDetails?.ExpiryDate ?? DateTime.MinValue;

    public bool IsServerLicense => LicenseDetails?.LicenseModel == LicenseModel.LicenseServer;

    public int DaysUnverified => LicenseDetails == null ? 0 : (DateTime.Now - LicenseDetails.UpdatedDateTime).Days;

    public LicenseStatus Status {
        get {
            if (string.IsNullOrWhiteSpace(LicenseDetails?.LicenseId)) {
                return LicenseStatus.Invalid;
            }

            if (ExpiryDate.Date < DateTime.Today) {
                return LicenseStatus.Expired;
            }

            return IsServerLicense && DaysUnverified > LicenseDetails.ExpiryDays ? LicenseStatus.UnverifiedDaysExceeded : LicenseStatus.Valid;
        }
    }

    /// <summary>
    /// Days left of the grace the server granted once the licence expired or went unverified too
    /// long; null in any other state.
    /// </summary>
    public int? GraceDaysRemaining => Status switch {
        LicenseStatus.Expired => Math.Max(0, LicenseDetails!.GraceDays - (DateTime.Today - ExpiryDate.Date).Days),
        LicenseStatus.UnverifiedDaysExceeded => Math.Max(0, LicenseDetails!.GraceDays - (DaysUnverified - LicenseDetails.ExpiryDays)),
        _ => null
    };

    public bool IsLicenseValid() {
        return Status == LicenseStatus.Valid;
    }

    public bool IsLicenseUsable() {
        return IsLicenseValid() || GraceDaysRemaining > 0;
    }

    /// <summary>
    /// Replaces the details in memory only; LicenseManagerService.ApplyLicenseDetails stores them.
    /// </summary>
    public void UpdateLicenseDetails(LicenseDetails? licenseDetails) {
        LicenseDetails = licenseDetails;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
