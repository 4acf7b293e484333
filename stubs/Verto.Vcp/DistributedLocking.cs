// Stand-in for the framework's distributed lock (Verto.Vcp.DistributedLocking): a local lock, one
// holder per name.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;

namespace Verto.Vcp.DistributedLocking;

public interface IVcpDistributedLockHandle : IAsyncDisposable
{
}

public interface IVcpDistributedLock
{
    /// <summary>
    /// Returns null when the lock is not acquired within the timeout (by default, at once).
    /// </summary>
    Task<IVcpDistributedLockHandle> TryAcquireAsync(string name, TimeSpan timeout = default, CancellationToken cancellationToken = default);
}

public class LocalVcpDistributedLock : IVcpDistributedLock, ISingletonDependency
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores = new();

    public async Task<IVcpDistributedLockHandle> TryAcquireAsync(string name, TimeSpan timeout = default, CancellationToken cancellationToken = default)
    {
        var semaphore = _semaphores.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
        return await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false) ? new Handle(semaphore) : null;
    }

    private class Handle : IVcpDistributedLockHandle
    {
        private readonly SemaphoreSlim _semaphore;

        public Handle(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public ValueTask DisposeAsync()
        {
            _semaphore.Release();
            return ValueTask.CompletedTask;
        }
    }
}
