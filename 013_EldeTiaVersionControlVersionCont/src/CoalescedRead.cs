/*
 * Coalesces concurrent reads. The first caller opens a shared batch and starts a background run.
 * That run waits out a gather window, closes the batch to newcomers, performs one read and
 * completes a task that every joined caller awaits. A caller's token cancels only its own wait,
 * but when the last waiter of an unfinished batch leaves, the batch is detached and its token
 * cancelled. The Finished and Cancelling flags, guarded by one lock, decide whether RunAsync's
 * finally or the cancelling caller disposes the token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTia.VersionControl.VersionControl;

public sealed class CoalescedRead<T>
{
  /// <summary>
  /// The gather window is a cancellable delay, so cancelling the batch also cuts the wait short.
  /// </summary>
  public CoalescedRead(Func<CancellationToken, Task<T>> read, TimeSpan gatherWindow) : this(read, cancellationToken => Task.Delay(gatherWindow, cancellationToken))
  {
  }

  private readonly object _lock = new();

  private readonly Func<CancellationToken, Task<T>> _read;
  private readonly Func<CancellationToken, Task> _gatherWindow;
  /// <summary>
  /// Batch that new callers still join; null after its window ends or once it is cancelled.
  /// </summary>
  private Shared? _open;

  private sealed class Shared
  {
    /// <summary>
    /// Asynchronous continuations stop awaiting callers from running inline inside TrySetResult.
    /// </summary>
    public readonly TaskCompletionSource<T> Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly CancellationTokenSource Cancel = new();
    public int Waiters;
    public bool Finished;
    public bool Cancelling;
  }

  public CoalescedRead(Func<CancellationToken, Task<T>> read, Func<CancellationToken, Task> gatherWindow)
  {
    _read = read;
    _gatherWindow = gatherWindow;
  }

  public async Task<T> ReadAsync(CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();

    bool isNew = false;

    Shared shared;

    lock (_lock)
    {
      if (_open is null)
      {
        _open = new Shared();
        isNew = true;
      }
      shared = _open;
      shared.Waiters++;
    }

    if (isNew)
    {
      // Fire-and-forget: its outcome reaches callers only through Completion.
      _ = RunAsync(shared);
    }

    try
    {
      return await shared.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      bool cancel;
      lock (_lock)
      {
        // With two waiters, the first to cancel only drops the count to 1; the second drops it to
        // 0 and cancels the batch unless the read already finished.
        if (--shared.Waiters == 0 && !shared.Finished)
        {
          shared.Cancelling = true;
          if (ReferenceEquals(_open, shared))
            _open = null;
          cancel = true;
        }
        else
        {
          cancel = false;
        }
      }

      if (cancel)
      {
        // Cancelling stays true during Cancel() so RunAsync's finally cannot dispose the source
        // meanwhile; whichever side finishes last disposes it.
        shared.Cancel.Cancel();
        lock (_lock)
        {
          shared.Cancelling = false;
          if (shared.Finished)
            shared.Cancel.Dispose();
        }
      }

      throw;
    }
  }

  private async Task RunAsync(Shared shared)
  {
    // Reading Exception marks a fault as observed, so it is not reported as unobserved when every
    // caller has left.
    _ = shared.Completion.Task.ContinueWith(t => t.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    try
    {
      await _gatherWindow(shared.Cancel.Token).ConfigureAwait(false);

      // Detaching before the read makes callers arriving during it start a new batch instead of
      // sharing a read already under way.
      lock (_lock)
      {
        if (ReferenceEquals(_open, shared))
          _open = null;
      }

      T value = await _read(shared.Cancel.Token).ConfigureAwait(false);
      shared.Completion.TrySetResult(value);
    }
    catch (OperationCanceledException ex)
    {
      shared.Completion.TrySetCanceled(ex.CancellationToken);
    }
    catch (Exception ex)
    {
      shared.Completion.TrySetException(ex);
    }
    finally
    {
      lock (_lock)
      {
        shared.Finished = true;
        if (!shared.Cancelling)
          shared.Cancel.Dispose();
      }
    }
  }
}
