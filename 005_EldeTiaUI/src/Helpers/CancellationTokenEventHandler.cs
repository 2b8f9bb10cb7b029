/*
 * Wraps a caller-supplied CancellationTokenSource so an async event handler can cancel it. Any
 * exception thrown by Cancel is caught and discarded. Disposing the wrapper disposes the source it
 * was given.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTia.UI.Helpers;

public class CancellationTokenEventHandler : IDisposable
{
    public CancellationTokenSource CancellationTokenSource { get; }

    public CancellationTokenEventHandler(CancellationTokenSource cancellationTokenSource)
    {
        this.CancellationTokenSource = cancellationTokenSource;
    }

    public async Task HandleCancelAsync(object sender, EventArgs e)
    {
        try
        {
            this.CancellationTokenSource.Cancel();
        }
        catch (Exception )
        {

        }

        await Task.FromResult(e);
    }
    public void Dispose()
    {
        this.CancellationTokenSource?.Dispose();
    }
}
