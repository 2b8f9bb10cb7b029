/*
 * Plain settings classes holding connection strings per database vendor, the last vendor chosen
 * and the recently used connections with their usage mode. Both record types compare and hash by
 * Key alone. Two entries with the same key but a different Value, LastUsed or UsageMode therefore
 * count as equal in Contains, Remove, Distinct or as dictionary keys.
 */
using EldeTia.Common;
using EldeTia.Foundation;

namespace EldeTia.Client.Contracts.Models;

public class DatabaseSettings
{
    public List<DatabaseVendorSettings> DatabaseVendorSettings { get; set; } = new List<DatabaseVendorSettings>();

    public DatabaseVendor LastVendor { get; set; }

    public List<LastDatabaseConnection> LastDatabaseConnections { get; set; } = new List<LastDatabaseConnection>();
}

public class DatabaseVendorSettings
{
    public List<DatabaseConnectionString> DatabaseConnections { get; set; } = new List<DatabaseConnectionString>();

    public DatabaseVendor DatabaseVendor { get; set; }
}

public record DatabaseConnectionString
{
    /// <summary>
    /// Defaults to the local time at which the entry was created.
    /// </summary>
    public DateTime LastUsed { get; set; } = DateTime.Now;

    public string Key { get; init; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public virtual bool Equals(DatabaseConnectionString? other)
    {
        if (other is null)
        {
            return false;
        }

        return Key == other.Key;
    }

    public override int GetHashCode()
    {
        // The hash uses only Key so that it stays consistent with the key-only Equals.
        return Key == null ? 0 : Key.GetHashCode();
    }
}

public record LastDatabaseConnection
{
    public DateTime LastUsed { get; set; } = DateTime.Now;

    public string Key { get; init; } = string.Empty;

    public UsageMode UsageMode { get; set; } = UsageMode.None;


    /// <summary>
    /// Same key-only equality as DatabaseConnectionString; LastUsed and UsageMode are ignored.
    /// </summary>
    public virtual bool Equals(LastDatabaseConnection other)
    {
        if (other is null)
        {
            return false;
        }

        return Key == other.Key;
    }

    public override int GetHashCode()
    {
        return Key == null ? 0 : Key.GetHashCode();
    }
}
