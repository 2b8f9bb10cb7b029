/*
 * Server run state: stopped, running or in error.
 */
namespace EldeTia.Client.Contracts.Models;

public enum MCPServerStatus
{
    Stopped,
    Running,
    Error
}
