/*
 * Connection settings for an Azure vendor, defaulting to managed identity, with tenant, client and
 * token values held as SecureString.
 */
using System.Security;

namespace EldeTia.Common.Contracts.Settings;

public class AzureActivityConnectionSettings : ActivityConnectionSettings
{
    public Authentication Authentication { get; set; } = Authentication.AzureManagedIdentity;
    public string? ServerUrl { get; set; }
    public string? CollectionName { get; set; }
    public string? OrganizationName { get; set; }
    public string? ProjectName { get; set; }
    
    public SecureString? TenantId { get; set; }
    public SecureString? ClientId { get; set; }
    public SecureString? PersonalAccessToken { get; set; }
    
    /// <summary>
    /// Fixed to Azure, matching the discriminator registered on the base class.
    /// </summary>
    public override ActivityVendor ActivityVendor => ActivityVendor.Azure;
}
