/*
 * Pairs a selected vendor with a list of per-vendor connection settings.
 */
namespace EldeTia.Common.Contracts.Settings;

public class ActivitySettings
{
    public ActivityVendor ActivityVendor { get; set; }

    public List<ActivityConnectionSettings> ActivityConnectionSettings { get; set; } = [];
}
