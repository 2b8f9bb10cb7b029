using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EldeTia.SqlServer;

/// <summary>
/// Resolves a named instance's TCP port through the SQL Server Browser (UDP/1434). The protocol is two
/// messages: a client-unicast-instance request (<c>CLNT_UCAST_INST</c>, 0x04: <c>[0x04] + instance</c>) up,
/// and an SVR_RESP (0x05) back carrying a length-prefixed, <c>;</c>-delimited key/value blob
/// (<c>InstanceName;…;tcp;1434;;</c>), from which the <c>tcp</c> port is pulled — but only within the record
/// that names the requested instance: a blob may carry several records, and a sibling instance's port must
/// never answer for it. Best-effort: the Browser service may be disabled, so
/// <see cref="TryGetInstanceTcpPort(string, string, TimeSpan)"/> returns <c>null</c> on timeout / unreachable
/// host / unparseable reply and never throws on that path.
/// </summary>
internal static class SqlBrowserPortResolver
{
    private const int SqlBrowserPort = 1434;
    private const byte ClntUcastInst = 0x04;
    private const byte SvrResp = 0x05;

    /// <summary>Asks the SQL Browser on <paramref name="host"/> for the instance's TCP port; <c>null</c> on
    /// any failure (timeout, ICMP unreachable, non-SVR_RESP, malformed blob, port outside 1-65535). Never
    /// throws on the documented unavailability path.</summary>
    public static int? TryGetInstanceTcpPort(string host, string instance, TimeSpan timeout) =>
        TryGetInstanceTcpPort(instance, request => SendReceive(host, request, timeout));

    /// <summary>Codec seam behind <see cref="TryGetInstanceTcpPort(string, string, TimeSpan)"/>:
    /// <paramref name="sendReceive"/> performs one request/response exchange. The exchange is injectable so the
    /// request encoding and the response parser are testable without a UDP socket.</summary>
    internal static int? TryGetInstanceTcpPort(string instance, Func<byte[], byte[]?> sendReceive)
    {
        ArgumentNullException.ThrowIfNull(sendReceive);
        if (string.IsNullOrWhiteSpace(instance)) return null;
        var response = sendReceive(BuildRequest(instance));
        return response is null ? null : ParseTcpPort(response, instance);
    }

    /// <summary>[0x04] + instance-name bytes.</summary>
    internal static byte[] BuildRequest(string instance)
    {
        // ASCII encoding turns each non-ASCII character into '?', so such an instance name cannot
        // match a real instance.
        var name = Encoding.ASCII.GetBytes(instance);
        var request = new byte[name.Length + 1];
        request[0] = ClntUcastInst;
        Buffer.BlockCopy(name, 0, request, 1, name.Length);
        return request;
    }

    /// <summary>Parses an SVR_RESP payload (<c>[0x05][u16 length][ASCII ';'-delimited key/value]</c>) and pulls
    /// the <c>tcp</c> port of the record whose <c>InstanceName</c> matches <paramref name="instance"/>;
    /// other keys are ignored. Null on any malformed or unmatched payload.</summary>
    internal static int? ParseTcpPort(byte[] response, string instance)
    {
        // At least four bytes are needed, one type byte plus two length bytes plus some payload;
        // the length field itself is not checked.
        if (response.Length <= 3 || response[0] != SvrResp) return null;   // type + 2 length bytes + payload
        var tokens = Encoding.ASCII.GetString(response, 3, response.Length - 3).Split(';');

        string? currentInstance = null;
        // Tokens are read in key/value pairs, i + 1 being the value. Each InstanceName token
        // resets the current record, so a tcp key counts only inside the record that names the
        // requested instance.
        for (var i = 0; i + 1 < tokens.Length; i++)
        {
            if (tokens[i].Equals("InstanceName", StringComparison.OrdinalIgnoreCase))
            {
                // Any later tcp key is attributed to this instance until the next InstanceName
                // token appears.
                currentInstance = tokens[i + 1];
            }
            else if (tokens[i].Equals("tcp", StringComparison.OrdinalIgnoreCase)
                     && currentInstance is not null
                     && currentInstance.Equals(instance, StringComparison.OrdinalIgnoreCase)
                     && int.TryParse(tokens[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)
                     && port is > 0 and <= 65535)
            {
                return port;
            }
        }

        return null;
    }

    /// <summary>One UDP exchange with the browser: a fresh <see cref="UdpClient"/> per call (no shared mutable
    /// socket), bounded by <see cref="UdpClient.Client"/> <c>ReceiveTimeout</c>, disposed on every path. A
    /// timeout or an unreachable host yields null.</summary>
    private static byte[]? SendReceive(string host, byte[] request, TimeSpan timeout)
    {
        try
        {
            using var udp = new UdpClient();
            // The timeout is clamped to at least 1 ms because a ReceiveTimeout of 0 means waiting
            // indefinitely.
            udp.Client.ReceiveTimeout = (int)Math.Clamp(timeout.TotalMilliseconds, 1, int.MaxValue);
            udp.Send(request, request.Length, host, SqlBrowserPort);
            // Any sender is accepted; the reply is not checked against the target host.
            var remote = new IPEndPoint(IPAddress.Any, 0);
            return udp.Receive(ref remote);
        }
        catch (SocketException)       // timeout, unreachable host, refused
        {
            return null;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
    }
}
