/*
 * Identifies which external work-tracking vendor a connection targets.
 */
using System.Text.Json.Serialization;
using EldeTia.Common.Converters;

namespace EldeTia.Common;

[JsonConverter(typeof(TolerantEnumConverter))]
public enum ActivityVendor
{
    Azure,
    Jira
}
