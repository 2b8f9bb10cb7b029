/*
 * Polymorphic base for per-vendor connection settings; the JSON type discriminator is the vendor
 * name, so "Azure" or "Jira" selects the matching subclass.
 */
using System.Text.Json.Serialization;

namespace EldeTia.Common.Contracts.Settings;

[JsonDerivedType(typeof(AzureActivityConnectionSettings), nameof(ActivityVendor.Azure))]
[JsonDerivedType(typeof(JiraActivityConnectionSettings), nameof(ActivityVendor.Jira))]
public abstract class ActivityConnectionSettings
{
    public abstract ActivityVendor ActivityVendor { get; }
    public DateTime LastUpdated { get; set; }

    /// <summary>
    /// Equality looks only at the vendor, which keeps it consistent with the hash below.
    /// </summary>
    public virtual bool Equals(ActivityConnectionSettings? other)
    {
        if (other is null) return false;
        return ActivityVendor == other.ActivityVendor;
    }

    public override int GetHashCode() => ActivityVendor.GetHashCode();
}
