/*
 * Async reader-writer lock in which readers pass briefly through the writer semaphore to register,
 * so no new reader can enter while a writer holds or awaits it. The first reader creates a
 * completion task and the last reader completes it. A writer that holds the semaphore awaits that
 * task until the readers drain.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Cyriren.SearchEngine.Internals;

internal class AsyncReaderWriterLock
{
    private readonly SemaphoreSlim _writeSemaphore = new(1);
    private readonly object _readersLock = new();

    private Task _readsTask = Task.CompletedTask;

    private TaskCompletionSource? _readsCompletionSource;
    private int _readersCount;

    public async Task EnterReadLock(CancellationToken cancellation = default)
    {
        await _writeSemaphore.WaitAsync(cancellation);
        lock (_readersLock)
        {
            _readersCount++;
            if (_readersCount == 1)
            {
                _readsCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
                _readsTask = _readsCompletionSource.Task;
            }
        }
        _writeSemaphore.Release();
    }

    public async Task EnterWriteLock(CancellationToken cancellation = default)
    {
        await _writeSemaphore.WaitAsync(cancellation);
        try
        {
            // On cancellation or failure the semaphore is released before rethrowing, so the lock
            // is not left held.
            await _readsTask.WaitAsync(cancellation);
        }
        catch
        {
            _writeSemaphore.Release();
            throw;
        }
    }

    public void ReleaseReadLock()
    {
        TaskCompletionSource? source;
        lock (_readersLock)
        {
            _readersCount--;
            if (_readersCount > 0) return;
            // A count below zero means more releases than entries; the counter is set back to zero
            // and an InvalidOperationException is thrown.
            if (_readersCount < 0)
            {
                _readersCount = 0;
                source = null;
            }
            else
                source = _readsCompletionSource;

            _readsCompletionSource = null;
        }

        if (source is null)
            throw new System.InvalidOperationException("Количество вызовов ReleaseReadLock() превысило количество EnterReadLock()");

        source.SetResult();
    }

    public void ReleaseWriteLock() => _writeSemaphore.Release();
}
