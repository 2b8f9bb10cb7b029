/*
 * Holds auto-connect options: an on/off flag, a connection name and an optional vendor.
 */
using System.Text.Json.Serialization;
using EldeTia.Common;

namespace EldeTia.Client.Contracts.Models;

public class AutoConnectSettings
{
    public bool Enabled { get; set; }
    public string ConnectionName { get; set; } = string.Empty;
    /// <summary>
    /// The vendor is read and written in JSON as its enum name, and stays null when unset.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DatabaseVendor? DatabaseVendor { get; set; } = null;
}
