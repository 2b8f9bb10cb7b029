using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EldeTia.SqlServer;

/// <summary>
/// Resolves a named instance to its dynamic TCP port via the SQL Browser service (SSRP, UDP 1434) — the only way a MSSQLSvc SPN can
/// carry the real port, and the same lookup ADO.NET performs when connecting by <c>server\instance</c> name alone. Any failure — no
/// listener, timeout, a disabled browser service — yields null, and the caller then mints no SPN rather than one that names the
/// wrong port.
/// </summary>
internal static class SqlBrowserPortResolver
{
	private const int SqlBrowserPort = 1434;

	// SSRP message types: the unicast instance request and the server's response.
	private const byte ClntUcastInst = 0x04;

	private const byte SvrResp = 0x05;

	/// <summary>
	/// Sends an SSRP CLNT_UCAST_INST probe for <paramref name="instance"/> to <paramref name="host"/> and returns its advertised TCP
	/// port, or null when the browser service is unreachable or the instance publishes no TCP listener.
	/// </summary>
	public static int? TryGetInstanceTcpPort(string host, string instance, TimeSpan timeout) =>
		TryGetInstanceTcpPort(
			instance,
			request => SendReceive(host, request, timeout));

	/// <returns>Null when <paramref name="instance"/> is blank; otherwise what <paramref name="sendReceive"/> yields for the probe, parsed.</returns>
	internal static int? TryGetInstanceTcpPort(string instance, Func<byte[], byte[]?> sendReceive)
	{
		ArgumentNullException.ThrowIfNull(sendReceive);

		if (string.IsNullOrWhiteSpace(instance))
			return null;

		byte[]? response = sendReceive(BuildRequest(instance));
		return response is null
			? null
			: ParseTcpPort(response, instance);
	}

	/// <remarks>[CLNT_UCAST_INST (0x04)][instance name][0x00] — one null-terminated ASCII name, nothing else.</remarks>
	internal static byte[] BuildRequest(string instance)
	{
		byte[] name = Encoding.ASCII.GetBytes(instance);
		// The request is one type byte, then the name, then a zero terminator. A new array is
		// already zeroed, so the terminator needs no write: "SQLEXPRESS" gives 12 bytes.
		byte[] request = new byte[name.Length + 2];
		request[0] = ClntUcastInst;
		Buffer.BlockCopy(name, 0, request, 1, name.Length);
		return request;
	}

	/// <remarks>
	/// SVR_RESP is [0x05][response size: 2 bytes, little-endian][response data]; the data is a ';'-delimited keyword/value string, and
	/// exactly one tcp entry is reported — the one for the probed instance. A response that does not answer the probed instance is
	/// rejected.
	/// </remarks>
	internal static int? ParseTcpPort(byte[] response, string instance)
	{
		// At least 4 bytes are needed: type, two size bytes, and some data. The size field is
		// skipped and never checked against the length.
		if (response.Length <= 3 || response[0] != SvrResp)
			return null;

		string[] tokens = Encoding.ASCII.GetString(response, 3, response.Length - 3).Split(';');
		string? instanceName = null;
		// A keyword in the last token has no value and is ignored.
		for (int i = 0; i + 1 < tokens.Length; i++)
		{
			if (tokens[i].Equals("InstanceName", StringComparison.OrdinalIgnoreCase))
			{
				// A tcp entry counts only after an InstanceName equal to the probed one. A later
				// InstanceName replaces the earlier one.
				instanceName = tokens[i + 1];
				continue;
			}

			if (tokens[i].Equals("tcp", StringComparison.OrdinalIgnoreCase)
				&& instanceName is not null && instanceName.Equals(instance, StringComparison.OrdinalIgnoreCase)
				&& int.TryParse(tokens[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) && port is > 0 and <= 65535)
				return port;
		}

		return null;
	}

	private static byte[]? SendReceive(string host, byte[] request, TimeSpan timeout)
	{
		try
		{
			// A single receive is ample: an instance entry is short.
			using UdpClient client = new();
			// A receive timeout of 0 would wait forever, so at least 1 ms is set. Negative spans
			// also become 1 ms, and very long spans are capped at int.MaxValue; two seconds
			// becomes 2000.
			client.Client.ReceiveTimeout = (int) Math.Clamp(timeout.TotalMilliseconds, 1, int.MaxValue);
			client.Send(request, request.Length, host, SqlBrowserPort);
			IPEndPoint source = new(IPAddress.Any, 0);
			// A receive timeout surfaces as SocketException and so yields null. The sender of the
			// reply is not compared with host.
			return client.Receive(ref source);
		}
		catch (SocketException)
		{
			return null;
		}
		catch (ObjectDisposedException)
		{
			return null;
		}
	}
}
