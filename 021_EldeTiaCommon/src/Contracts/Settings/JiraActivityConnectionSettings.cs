/*
 * Connection settings for a Jira vendor, defaulting to API-key authentication, with optional web
 * proxy details and secrets held as SecureString.
 */
using System.Security;

namespace EldeTia.Common.Contracts.Settings;

public class JiraActivityConnectionSettings : ActivityConnectionSettings
{
    public Authentication Authentication { get; set; } = Authentication.ApiKey;
    public string? ServerUrl { get; set; }
    public string? WebProxyUrl { get; set; }
    public string? WebProxyUsername { get; set; }
    public SecureString? WebProxyPassword { get; set; }
    public string? Username { get; set; }
    public SecureString? Password { get; set; }
    public SecureString? ApiKey { get; set; }
    /// <summary>
    /// Fixed to Jira, matching the base class discriminator.
    /// </summary>
    public override ActivityVendor ActivityVendor => ActivityVendor.Jira;
}
