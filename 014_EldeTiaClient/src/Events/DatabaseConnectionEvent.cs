/*
 * Mutable connection status message; both strings start empty and IsConnected starts false.
 */
namespace EldeTia.Client.Events;

public class DatabaseConnectionEvent
{
    public string ConnectionName { get; set; } = string.Empty;
    public string ConnectionSummary { get; set; } = string.Empty;
    public bool IsConnected { get; set; }
}
