/*
 * Three transport choices: Http, Stdio and SSE.
 */
namespace EldeTia.Client.Contracts.Models;

public enum MCPTransportType
{
    Http,
    Stdio,
    SSE
}
