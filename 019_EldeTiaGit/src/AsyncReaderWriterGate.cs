using System;
using System.Threading;
using System.Threading.Tasks;

namespace EldeTia.Git;

/// <summary>
/// Async, timeout-aware reader/writer gate.
/// </summary>
/// <remarks>
/// <para>
/// Semantics:
/// </para>
/// <list type="bullet">
///   <item>
///     <description>
///       Multiple readers may hold the gate concurrently, up to
///       <c>maxConcurrentReaders</c>. The reader cap bounds how many git
///       processes can hit the working tree at once.
///     </description>
///   </item>
///   <item>
///     <description>
///       Exactly one writer may hold the gate, and never concurrently with
///       readers. Writers wait until the active readers drain.
///     </description>
///   </item>
///   <item>
///     <description>
///       A continuous stream of readers cannot livelock a waiting writer:
///       once a writer is queued, no new readers are admitted on the fast
///       path until the writer runs.
///     </description>
///   </item>
///   <item>
///     <description>
///       Every acquisition has a hard timeout. On expiry the caller gets
///       <see cref="GitBusyException"/>; the gate does not leak slots.
///     </description>
///   </item>
/// </list>
/// <para>
/// State:
/// </para>
/// <list type="bullet">
///   <item>
///     <description>
///       <c>_readerThrottle</c>: counting semaphore, initial count =
///       <c>maxConcurrentReaders</c>. One slot consumed per active reader.
///     </description>
///   </item>
///   <item>
///     <description>
///       <c>_writerSemaphore</c>: binary semaphore (1, 1). Held either by a
///       writer or by the active readers as a group.
///     </description>
///   </item>
///   <item>
///     <description>
///       <c>_stateLock</c>: protects <c>_activeReaders</c>. Held only across
///       short bookkeeping; never held across an await of git work.
///     </description>
///   </item>
/// </list>
/// <para>
/// Reader path:
/// </para>
/// <list type="number">
///   <item>
///     <description>
///       Wait on <c>_readerThrottle</c> (timeout honored).
///     </description>
///   </item>
///   <item>
///     <description>
///       Acquire <c>_stateLock</c>. If readers are already active and
///       <c>_writersWaiting == 0</c>, increment <c>_activeReaders</c> and
///       return a lease.
///     </description>
///   </item>
///   <item>
///     <description>
///       Otherwise, wait on <c>_writerSemaphore</c>. The first reader keeps
///       it on behalf of all readers; a later reader releases it again at
///       once. This forces a reader queued behind a writer to wait for that
///       writer to finish.
///     </description>
///   </item>
/// </list>
/// <para>
/// Writer path:
/// </para>
/// <list type="number">
///   <item>
///     <description>
///       Increment <c>_writersWaiting</c> (so new readers block).
///     </description>
///   </item>
///   <item>
///     <description>
///       Wait on <c>_writerSemaphore</c>. On acquire, decrement
///       <c>_writersWaiting</c>, set <c>_writerActive = 1</c>, and
///       return a write lease.
///     </description>
///   </item>
/// </list>
/// <para>
/// Acquiring the writer semaphore blocks until every reader has drained
/// (the last reader releases it), so the writer naturally sees
/// <c>_activeReaders == 0</c> when it acquires.
/// </para>
/// <para>
/// Reader starvation by writers is bounded by the reader's own timeout;
/// writer starvation by readers is bounded by the <c>_writersWaiting</c>
/// admission check.
/// </para>
/// </remarks>
public sealed class AsyncReaderWriterGate : IDisposable
{
    private readonly SemaphoreSlim _readerThrottle;
    private readonly SemaphoreSlim _writerSemaphore = new(1, 1);
    private readonly SemaphoreSlim _stateLock = new(1, 1);

    private int _activeReaders;
    private int _writersWaiting;
    /// <summary>
    /// Only read by IsWriteHeld; exclusion itself comes from _writerSemaphore, not from this flag.
    /// </summary>
    private int _writerActive;   // 0/1, accessed via Interlocked
    private int _disposed;       // 0/1, accessed via Interlocked

    public AsyncReaderWriterGate(int maxConcurrentReaders)
    {
        if (maxConcurrentReaders < 1)
            throw new ArgumentOutOfRangeException(nameof(maxConcurrentReaders), "must be >= 1");

        // Initial and maximum counts are equal, so a release without a matching wait throws
        // SemaphoreFullException.
        _readerThrottle = new SemaphoreSlim(maxConcurrentReaders, maxConcurrentReaders);
    }

    /// <summary>
    /// Returns the number of readers currently holding a lease. Note that
    /// the value read here is a snapshot; the gate may change between
    /// this read and any caller action.
    /// </summary>
    public int ActiveReaders => Volatile.Read(ref _activeReaders);

    /// <summary>Returns true while a writer holds the gate.</summary>
    public bool IsWriteHeld => Volatile.Read(ref _writerActive) != 0;

    /// <summary>
    /// True if any lease is currently held. Useful for an indicator that
    /// says "git is busy right now."
    /// </summary>
    public bool IsBusy => ActiveReaders > 0 || IsWriteHeld;

    /// <summary>
    /// Acquire a read lease. Throws <see cref="GitBusyException"/> if no
    /// slot becomes available before <paramref name="timeout"/> elapses.
    /// The returned <see cref="IDisposable"/> must be disposed exactly
    /// once per acquisition (use <c>using</c>).
    /// </summary>
    public async Task<IDisposable> AcquireReadAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // One deadline spans every wait below, so the whole acquisition shares a single budget:
        // with a 5 s timeout and 2 s spent on the throttle, the later waits get about 3 s in
        // total. The messages still quote the full timeout.
        var deadline = DateTime.UtcNow + timeout;

        // 1. Reserve a concurrency slot.
        if (!await _readerThrottle.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            throw new GitBusyException($"Timed out after {timeout} waiting for a reader slot.");

        // Any failure after the slot is reserved, timeout or cancellation alike, falls into the
        // catch below and gives the slot back.
        try
        {
            // 2. Either admit immediately or queue behind the writer.
            if (!await _stateLock.WaitAsync(Remaining(deadline), cancellationToken).ConfigureAwait(false))
                throw new GitBusyException($"Timed out after {timeout} waiting for state lock.");

            try
            {
                // Readers already active means the group holds _writerSemaphore, so joining is
                // safe. With a writer queued, this reader takes the slow path and lines up behind
                // it.
                if (_activeReaders > 0 && Volatile.Read(ref _writersWaiting) == 0)
                {
                    _activeReaders++;
                    return new ReaderLease(this);
                }
            }
            finally
            {
                // Freed before waiting on _writerSemaphore, because ReleaseRead needs this lock to
                // free that semaphore.
                _stateLock.Release();
            }

            // 3. Wait for the writer semaphore.
            if (!await _writerSemaphore.WaitAsync(Remaining(deadline), cancellationToken).ConfigureAwait(false))
                throw new GitBusyException($"Timed out after {timeout} waiting for writer release.");

            // The first reader keeps the writer semaphore for the whole group;
            // a later reader releases it again at once.
            if (!await _stateLock.WaitAsync(Remaining(deadline), CancellationToken.None).ConfigureAwait(false))
            {
                // This reader took the writer semaphore just above. Returning it here keeps a
                // timeout from leaving it held with no lease to free it.
                _writerSemaphore.Release();
                throw new GitBusyException($"Timed out after {timeout} waiting for state lock.");
            }

            try
            {
                // The first reader keeps the writer semaphore on behalf of the group; the last
                // reader to leave frees it in ReleaseRead.
                if (_activeReaders == 0)
                {
                    _activeReaders++;
                    return new ReaderLease(this);
                }

                // Readers are already counted as a group, so this reader returns the semaphore it
                // took and simply joins.
                _activeReaders++;
                _writerSemaphore.Release();
                return new ReaderLease(this);
            }
            finally
            {
                _stateLock.Release();
            }
        }
        catch
        {
            _readerThrottle.Release();
            throw;
        }
    }

    /// <summary>
    /// Acquire the write lease. Throws <see cref="GitBusyException"/> if
    /// the gate cannot drain to a writer within <paramref name="timeout"/>.
    /// </summary>
    public async Task<IDisposable> AcquireWriteAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // Raised before waiting so fast-path readers see a queued writer and stop joining.
        Interlocked.Increment(ref _writersWaiting);
        var acquired = false;

        try
        {
            acquired = await _writerSemaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // WaitAsync throwing on cancellation leaves acquired false, so the count is undone on
            // that path too.
            if (!acquired)
                Interlocked.Decrement(ref _writersWaiting);
        }

        if (!acquired)
            throw new GitBusyException($"Timed out after {timeout} waiting for write lease.");

        // Between acquiring and this decrement, fast-path readers stay blocked, which is harmless
        // because the writer already holds the semaphore.
        Interlocked.Decrement(ref _writersWaiting);
        Interlocked.Exchange(ref _writerActive, 1);
        return new WriterLease(this);
    }

    private void ReleaseRead()
    {
        // Synchronous wait with no timeout, since lease Dispose cannot await; the lock is held
        // only for short bookkeeping.
        _stateLock.Wait();
        try
        {
            _activeReaders--;
            // The last reader out hands the gate to a waiting writer or to the next reader group.
            if (_activeReaders == 0)
                _writerSemaphore.Release();
        }
        finally
        {
            _stateLock.Release();
            // The slot is returned even if releasing the writer semaphore throws.
            _readerThrottle.Release();
        }
    }

    private void ReleaseWrite()
    {
        // Cleared before the release, so a writer that acquires next and sets the flag to 1 cannot
        // have it reset to 0 by this call.
        Interlocked.Exchange(ref _writerActive, 0);
        _writerSemaphore.Release();
    }

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(AsyncReaderWriterGate));
    }

    /// <summary>
    /// Clamped at zero because WaitAsync rejects most negative timeouts; zero makes it try once
    /// without blocking.
    /// </summary>
    private static TimeSpan Remaining(DateTime deadline)
    {
        var remaining = deadline - DateTime.UtcNow;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent; a second call returns without touching the
        // semaphores.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _writerSemaphore.Dispose();
        _readerThrottle.Dispose();
        _stateLock.Dispose();
    }

    private sealed class ReaderLease : IDisposable
    {
        private AsyncReaderWriterGate? _gate;

        public ReaderLease(AsyncReaderWriterGate gate) => _gate = gate;

        public void Dispose()
        {
            // Swapping in null makes a repeated Dispose a no-op, so one lease can never release
            // twice.
            var g = Interlocked.Exchange(ref _gate, null);
            try { g?.ReleaseRead(); }
            catch (ObjectDisposedException) { /* gate disposed; nothing to do */ }
        }
    }

    private sealed class WriterLease : IDisposable
    {
        private AsyncReaderWriterGate? _gate;

        public WriterLease(AsyncReaderWriterGate gate) => _gate = gate;

        public void Dispose()
        {
            var g = Interlocked.Exchange(ref _gate, null);
            // Same swap-to-null rule as ReaderLease: one release per write lease.
            try { g?.ReleaseWrite(); }
            catch (ObjectDisposedException) { /* gate disposed; nothing to do */ }
        }
    }
}
