/*
 * Lists the credential schemes a vendor connection can use, read from JSON tolerantly.
 */
using System.Text.Json.Serialization;
using EldeTia.Common.Converters;

namespace EldeTia.Common;

[JsonConverter(typeof(TolerantEnumConverter))]
public enum Authentication
{
    None,
    UsernamePassword,
    ApiKey,
    PersonalAccessToken,
    AzureManagedIdentity,
    AzureClientSecret
}
