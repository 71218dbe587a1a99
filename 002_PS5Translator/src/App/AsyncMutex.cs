using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace App;

/// <summary>
/// Asynchronous mutual-exclusion lock whose waiters are served in priority order
/// (lower value first, first-come first-served among equal priorities).
/// </summary>
public sealed class AsyncMutex
{
    /// <summary>
    /// Guards held and waiters; every change to either happens under this lock.
    /// </summary>
    private readonly object sync = new();
    private readonly List<(long Priority, TaskCompletionSource<bool> Waiter)> waiters = new();
    /// <summary>
    /// 1 while some caller owns the mutex, 0 when free. It stays 1 while ownership passes from one
    /// caller to the next waiter.
    /// </summary>
    private int held;

    /// <summary>Gets whether the lock is currently held.</summary>
    public bool IsBusy => Volatile.Read(ref held) != 0;

    /// <summary>Acquires the lock, waiting behind holders and higher-priority waiters.</summary>
    public Task AcquireAsync(long priority, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return Task.FromCanceled(token);
        }

        TaskCompletionSource<bool> waiter;
        lock (sync)
        {
            if (held == 0)
            {
                held = 1;
                return Task.CompletedTask;
            }

            // Release completes waiters while holding sync, so continuations must not run inline
            // there.
            waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(priority, waiter);
        }

        // A token that can never be canceled needs no registration, so the waiter task is returned
        // as is.
        if (!token.CanBeCanceled)
        {
            return waiter.Task;
        }

        return WaitAsync(waiter, token);
    }

    /// <summary>
    /// Tries to acquire the lock. A non-positive timeout only succeeds when the lock is free;
    /// otherwise waits up to the given number of milliseconds.
    /// </summary>
    public bool TryAcquire(long priority, int timeoutMilliseconds)
    {
        // Without a timeout there is no queueing: the call succeeds only if the mutex is free
        // right now, and priority is ignored.
        if (timeoutMilliseconds <= 0)
        {
            lock (sync)
            {
                if (held != 0)
                {
                    return false;
                }

                held = 1;
                return true;
            }
        }

        using var timeout = new CancellationTokenSource(timeoutMilliseconds);
        try
        {
            // Blocks the calling thread. When the timeout fires, the cancellation surfaces here as
            // OperationCanceledException.
            AcquireAsync(priority, timeout.Token).GetAwaiter().GetResult();
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Releases the lock, handing it to the next waiting caller if there is one.</summary>
    public void Release()
    {
        lock (sync)
        {
            // Hands ownership straight to the first queued waiter, leaving held at 1 so no new
            // caller can take the mutex in between. A waiter whose TrySetResult fails was already
            // canceled and is skipped.
            while (waiters.Count > 0)
            {
                var waiter = waiters[0].Waiter;
                waiters.RemoveAt(0);
                if (waiter.TrySetResult(true))
                {
                    return;
                }
            }

            held = 0;
        }
    }

    private void Enqueue(long priority, TaskCompletionSource<bool> waiter)
    {
        var index = waiters.Count;
        // Steps back only past strictly greater priorities, so equal priorities stay first-come
        // first-served. With [1, 3, 3], a new 3 goes to index 3 and a new 2 to index 1.
        while (index > 0 && waiters[index - 1].Priority > priority)
        {
            index--;
        }

        waiters.Insert(index, (priority, waiter));
    }

    private bool RemoveWaiter(TaskCompletionSource<bool> waiter)
    {
        lock (sync)
        {
            for (var i = 0; i < waiters.Count; i++)
            {
                if (ReferenceEquals(waiters[i].Waiter, waiter))
                {
                    waiters.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }
    }

    private async Task WaitAsync(TaskCompletionSource<bool> waiter, CancellationToken token)
    {
        using var registration = token.Register(static state =>
        {
            var (owner, pending, cancelToken) = ((AsyncMutex, TaskCompletionSource<bool>, CancellationToken))state!;
            // Cancels only if the waiter is still queued. If Release already dequeued it, the
            // waiter owns the mutex and must not be canceled.
            if (owner.RemoveWaiter(pending))
            {
                pending.TrySetCanceled(cancelToken);
            }
        }, (this, waiter, token));

        await waiter.Task.ConfigureAwait(false);
    }
}
