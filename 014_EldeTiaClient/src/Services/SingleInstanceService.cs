/*
 * Keeps one running client per workspace by meeting on a named pipe whose name is derived from the
 * workspace path. A starting process calls TrySignalExistingInstance, which returns true only if a
 * listener accepted within 500 ms and was sent the line "restore". Otherwise StartListening starts
 * a background loop that serves one connection at a time, reads one line and raises
 * RestoreRequested on the Avalonia UI thread when that line is "restore". Both sides must derive
 * the same name from the same path, and Dispose stops the loop through the shared token source.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Threading;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

internal sealed class SingleInstanceService : ISingleInstanceService, IDisposable
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private CancellationTokenSource? _cts;
    private Task? _listenerTask;

    public event EventHandler? RestoreRequested;

    public void StartListening(string workspacePath)
    {
        // A second call while a listener exists is ignored; Dispose clears the task, so listening
        // can be started again afterwards.
        if (_listenerTask != null)
            return;

        _cts = new CancellationTokenSource();
        var pipeName = GetPipeName(workspacePath);
        _listenerTask = Task.Run(() => ListenLoop(pipeName, _cts.Token));
    }

    public bool TrySignalExistingInstance(string workspacePath)
    {
        var pipeName = GetPipeName(workspacePath);
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            // Connect throws TimeoutException when no server accepts within 500 ms, which is the
            // expected outcome when no other instance holds this workspace.
            client.Connect(timeout: 500);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine("restore");
            return true;
        }
        catch (TimeoutException)
        {
            // nothing is listening on that pipe — we become the primary instance
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and reported as false, exactly like the case where
            // nobody is listening.
            _logger.LogWarning(ex, "Failed to signal existing instance for workspace '{Path}'.", workspacePath);
            return false;
        }
    }

    private async Task ListenLoop(string pipeName, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A server stream serves a single client, so a new one is created on every pass;
                // one allowed instance means only one listener per pipe name.
                using var server = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                // Cancelling the token makes this throw OperationCanceledException, which ends the
                // loop below.
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                using var reader = new StreamReader(server);
                var line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                // The comparison ignores case. A client that disconnects without writing produces
                // a null line, which does not match and is ignored.
                if (string.Equals(line, "restore", StringComparison.OrdinalIgnoreCase))
                    Dispatcher.UIThread.Post(() => RestoreRequested?.Invoke(this, EventArgs.Empty));
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Waiting 250 ms before recreating the server keeps a repeating error from
                // spinning the loop.
                _logger.LogWarning(ex, "Single-instance pipe listener error; retrying.");
                try
                {
                    await Task.Delay(250, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The name is built from the SHA-256 of the lower-cased UTF-8 path, keeping the first 16 of
    /// its 64 hex characters. Paths that differ only in letter case therefore share one pipe.
    /// </summary>
    private static string GetPipeName(string workspacePath)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(workspacePath.ToLowerInvariant()));
        return "EldeTia.Client.SI_" + Convert.ToHexString(hash)[..16];
    }

    public void Dispose()
    {
        try
        {
            // Cancelling stops ListenLoop without awaiting it. Errors from Cancel or Dispose are
            // swallowed.
            _cts?.Cancel();
            _cts?.Dispose();
        }
        catch
        {
            // ignore
        }
        _cts = null;
        _listenerTask = null;
    }
}
