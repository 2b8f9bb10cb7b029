/*
 * Creates activity connection settings for a vendor. Azure gets AzureActivityConnectionSettings,
 * and every other vendor value falls through to JiraActivityConnectionSettings. Create is static,
 * so it can be called without the lazily built Instance.
 */
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using System;

namespace EldeTia.Client.Contracts.Settings;

public class ActivityConnectionSettingsFactory
{
    public static ActivityConnectionSettingsFactory Instance => LazyInstance.Value;

    private ActivityConnectionSettingsFactory()
    {
    }

    public static ActivityConnectionSettings Create(ActivityVendor vendor)
    {
        ActivityConnectionSettings result;

        if (vendor == ActivityVendor.Azure)
        {
            result = new AzureActivityConnectionSettings();
        }
        else
        {
            result = new JiraActivityConnectionSettings();
        }

        return result;
    }

    /// <summary>
    /// Lazy builds the single instance once, on the first read of Instance.
    /// </summary>
    private static readonly Lazy<ActivityConnectionSettingsFactory> LazyInstance = new(() => new ActivityConnectionSettingsFactory());
}
