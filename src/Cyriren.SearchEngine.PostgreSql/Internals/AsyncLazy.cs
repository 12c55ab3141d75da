/*
 * Computes a value once, on first request, through an asynchronous factory and caches it; a second
 * constructor takes a ready value and needs no factory. GetValue reads the volatile flag without
 * locking, then takes a one-slot semaphore and checks again, so concurrent callers run the factory
 * only once. Reset, Dispose and DisposeAsync dispose the cached value if it is IDisposable and
 * clear it, so the next GetValue computes it again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyriren.SearchEngine.Internals;

internal class AsyncLazy<T> : IDisposable, IAsyncDisposable
{
    private volatile bool _isValueCreated;
    private T? _value;

    private readonly Func<CancellationToken, Task<T?>>? _getValueDelegate;
    private readonly SemaphoreSlim? _semaphore;

    public AsyncLazy(T value)
    {
        _isValueCreated = true;
        _value = value;
    }

    public AsyncLazy(Func<CancellationToken, Task<T?>> getValueDelegate)
    {
        _getValueDelegate = async cancellationToken => await getValueDelegate.Invoke(cancellationToken);
        _semaphore = new SemaphoreSlim(1);
    }

    public AsyncLazy(Func<Task<T?>> getValueDelegate)
    {
        // A default token calls the factory directly. Any other token is only passed to Task.Run,
        // which can use it to cancel before the factory starts.
        _getValueDelegate = cancellationToken => cancellationToken == default ? getValueDelegate() : Task.Run(getValueDelegate, cancellationToken);
        _semaphore = new SemaphoreSlim(1);
    }

    public bool IsValueCreated => _isValueCreated;

    public async Task<T?> GetValue(CancellationToken cancellationToken = default)
    {
        if (_isValueCreated)
            return _value;

        await _semaphore!.WaitAsync(cancellationToken);

        try
        {
            if (_isValueCreated)
                return _value;

            // If the factory throws, the flag stays false and the finally block still releases the
            // semaphore, so a later call tries again.
            _value = await _getValueDelegate!(cancellationToken);
            _isValueCreated = true;
            return _value;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public void Reset()
    {
        if (_getValueDelegate == null)
            return;

        _ = ResetAsync();
    }

    private async Task ResetAsync()
    {
        await _semaphore!.WaitAsync();

        try
        {
            DisposeAndResetValue();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public void Dispose()
    {
        DisposeAndResetValue();
    }

    private void DisposeAndResetValue()
    {
        if (_value is IDisposable disposable)
            disposable.Dispose();

        _isValueCreated = false;
        _value = default;
    }

    public async ValueTask DisposeAsync()
    {
        if (_semaphore is null)
        {
            DisposeAndResetValue();
            return;
        }

        await _semaphore.WaitAsync();

        try
        {
            DisposeAndResetValue();
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
