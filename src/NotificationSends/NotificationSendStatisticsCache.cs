/*
 * Keeps running counters for each notification send in the distributed cache and writes them back
 * to the send's database record when asked. Each counter change takes a per-send distributed lock
 * and reads the item. On a miss it seeds the item from the stored totals plus the pending count
 * from the user repository. It then applies the change, raises Version and writes the item back
 * with a fresh 24-hour expiry. ShouldSyncToDatabaseAsync reports when five minutes have passed
 * since the last write-back, and SyncToDatabaseAsync then copies the sent, success and failed
 * totals to the record; SyncAllActiveNotificationSendsAsync does this for every send still
 * Processing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Verto.Vcp.Caching;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Domain.Services;
using Verto.Vcp.DistributedLocking;

namespace EvreVex.Vcp.MessageService.NotificationSends;

/// <summary>
/// Manages NotificationSend statistics in the distributed cache with write-back strategy.
/// Reduces database load by caching counters during notification processing.
/// </summary>
public class NotificationSendStatisticsCache : DomainService, ITransientDependency
{
    /// <summary>
    /// Holds one item per send under the key from NotificationSendStatisticsCacheItem.GetCacheKey;
    /// every read and write in this class goes through that key.
    /// </summary>
    protected IDistributedCache<NotificationSendStatisticsCacheItem> Cache { get; }
    protected INotificationSendRepository NotificationSendRepository { get; }
    /// <summary>
    /// Resolved lazily on first use; it supplies the pending count whenever an item is seeded from
    /// the database.
    /// </summary>
    protected INotificationSendUserRepository NotificationSendUserRepository => LazyServiceProvider.LazyGetRequiredService<INotificationSendUserRepository>();
    /// <summary>
    /// Resolved lazily; within this class only AcquireStatisticsLockAsync uses it.
    /// </summary>
    protected IVcpDistributedLock DistributedLock => LazyServiceProvider.LazyGetRequiredService<IVcpDistributedLock>();
    /// <summary>
    /// Passed as an absolute expiry on every write, so an item lives 24 hours from its last write.
    /// After that the next call seeds it again from the database record, which holds only the
    /// totals last synced.
    /// </summary>
    private static readonly TimeSpan CacheExpiration = TimeSpan.FromHours(24);
    /// <summary>
    /// Threshold for ShouldSyncToDatabaseAsync: an item last synced five minutes ago or earlier is
    /// due.
    /// </summary>
    private static readonly TimeSpan MaxSyncInterval = TimeSpan.FromMinutes(5);

    public NotificationSendStatisticsCache(
        IDistributedCache<NotificationSendStatisticsCacheItem> cache,
        INotificationSendRepository notificationSendRepository)
    {
        Cache = cache;
        NotificationSendRepository = notificationSendRepository;
    }

    /// <summary>
    /// Increments the sent count for a notification send
    /// </summary>
    public virtual async Task<int> IncrementSentCountAsync(
        Guid notificationSendId,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        // Held until the method returns through await using, so the read, change and write below
        // run as one step for this send; throws if the lock is not acquired within ten seconds.
        await using var lockHandle = await AcquireStatisticsLockAsync(notificationSendId, cancellationToken);
        var cacheKey = NotificationSendStatisticsCacheItem.GetCacheKey(notificationSendId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        // On a miss the item is built from the stored totals. Since these already match the
        // database, LastSyncedToDatabase starts at now and Version starts at 1, which the
        // increment below raises to 2.
        if (cacheItem == null)
        {
            // Load from database
            var notificationSend = await NotificationSendRepository.GetAsync(notificationSendId, cancellationToken: cancellationToken);
            // A missing send ends the call with an exception, and nothing is cached.
            if (notificationSend == null)
            {
                throw new InvalidOperationException($"NotificationSend {notificationSendId} not found");
            }

            cacheItem = new NotificationSendStatisticsCacheItem
            {
                NotificationSendId = notificationSend.Id,
                TenantId = notificationSend.TenantId,
                SentCount = notificationSend.SentCount,
                SuccessCount = notificationSend.SuccessCount,
                FailedCount = notificationSend.FailedCount,
                PendingCount = await NotificationSendUserRepository.GetPendingCountAsync(notificationSendId, cancellationToken),
                LastUpdated = Clock.Now,
                LastSyncedToDatabase = Clock.Now, // Initial load is already synced
                Version = 1
            };
        }

        // The statistics lock keeps the read, modify and write of concurrent callers apart.
        cacheItem.SentCount += count;
        cacheItem.LastUpdated = Clock.Now;
        cacheItem.Version++;

        // Each write also renews the 24-hour expiry.
        await Cache.SetAsync(
            cacheKey,
            cacheItem,
            new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = CacheExpiration },
            cancellationToken: cancellationToken);

        // Returns the total after this increment; e.g. a stored SentCount of 100 and a count of 5
        // returns 105.
        return cacheItem.SentCount;
    }

    /// <summary>
    /// Increments the success count for a notification send
    /// </summary>
    public virtual async Task<int> IncrementSuccessCountAsync(
        Guid notificationSendId,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        // The lambda's compound assignment evaluates to the new SuccessCount, which
        // IncrementCounterAsync passes back as its result.
        return await IncrementCounterAsync(
            notificationSendId,
            item => item.SuccessCount += count,
            cancellationToken);
    }

    /// <summary>
    /// Increments the failed count for a notification send
    /// </summary>
    public virtual async Task<int> IncrementFailedCountAsync(
        Guid notificationSendId,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        // Same path as the success counter; the value returned is the new FailedCount.
        return await IncrementCounterAsync(
            notificationSendId,
            item => item.FailedCount += count,
            cancellationToken);
    }

    /// <summary>
    /// Increments the pending count for a notification send
    /// </summary>
    public virtual async Task<int> IncrementPendingCountAsync(
        Guid notificationSendId,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        // Same per-send lock as the other counters, so pending changes and sent, success or failed
        // changes for one send do not interleave.
        await using var lockHandle = await AcquireStatisticsLockAsync(notificationSendId, cancellationToken);
        var cacheKey = NotificationSendStatisticsCacheItem.GetCacheKey(notificationSendId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        if (cacheItem == null)
        {
            // Load from database
            var notificationSend = await NotificationSendRepository.GetAsync(notificationSendId, cancellationToken: cancellationToken);
            if (notificationSend == null)
            {
                throw new InvalidOperationException($"NotificationSend {notificationSendId} not found");
            }

            // Calculate pending from users
            var pendingCount = await NotificationSendUserRepository.GetPendingCountAsync(notificationSendId, cancellationToken);

            cacheItem = new NotificationSendStatisticsCacheItem
            {
                NotificationSendId = notificationSend.Id,
                TenantId = notificationSend.TenantId,
                SentCount = notificationSend.SentCount,
                SuccessCount = notificationSend.SuccessCount,
                FailedCount = notificationSend.FailedCount,
                PendingCount = pendingCount,
                LastUpdated = Clock.Now,
                LastSyncedToDatabase = Clock.Now, // Initial load is already synced
                Version = 1
            };
        }

        // The count is added as given, so a negative count from DecrementPendingCountAsync lowers
        // the total; e.g. 10 pending and a decrement of 3 gives 7.
        cacheItem.PendingCount += count;
        cacheItem.LastUpdated = Clock.Now;
        cacheItem.Version++;

        await Cache.SetAsync(
            cacheKey,
            cacheItem,
            new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = CacheExpiration },
            cancellationToken: cancellationToken);

        return cacheItem.PendingCount;
    }

    /// <summary>
    /// Decrements the pending count for a notification send (when user status changes)
    /// </summary>
    public virtual async Task<int> DecrementPendingCountAsync(
        Guid notificationSendId,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        // Negates the count and reuses the increment path, which takes the same lock and seeds the
        // item on a miss.
        return await IncrementPendingCountAsync(notificationSendId, -count, cancellationToken);
    }

    /// <summary>
    /// Gets the pending count from cache or database
    /// </summary>
    public virtual async Task<int> GetPendingCountAsync(
        Guid notificationSendId,
        CancellationToken cancellationToken = default)
    {
        // GetStatisticsAsync returns null only when the send record itself is not found, because a
        // cache miss is filled from the database.
        var cacheItem = await GetStatisticsAsync(notificationSendId, cancellationToken);
        if (cacheItem != null)
        {
            return cacheItem.PendingCount;
        }

        // Fallback to database
        return await NotificationSendUserRepository.GetPendingCountAsync(notificationSendId, cancellationToken);
    }

    /// <summary>
    /// Gets the current statistics from cache or database
    /// </summary>
    public virtual async Task<NotificationSendStatisticsCacheItem?> GetStatisticsAsync(
        Guid notificationSendId,
        CancellationToken cancellationToken = default)
    {
        // Takes no statistics lock. A miss seeds the item from the database and stores it, so
        // later increments start from those totals.
        var cacheKey = NotificationSendStatisticsCacheItem.GetCacheKey(notificationSendId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        if (cacheItem != null)
        {
            return cacheItem;
        }

        // Load from database and cache
        var notificationSend = await NotificationSendRepository.GetAsync(notificationSendId, cancellationToken: cancellationToken);
        // A missing send returns null and caches nothing.
        if (notificationSend == null)
        {
            return null;
        }

        // Calculate pending from users
        var pendingCount = await NotificationSendUserRepository.GetPendingCountAsync(notificationSendId, cancellationToken);

        cacheItem = new NotificationSendStatisticsCacheItem
        {
            NotificationSendId = notificationSend.Id,
            TenantId = notificationSend.TenantId,
            SentCount = notificationSend.SentCount,
            SuccessCount = notificationSend.SuccessCount,
            FailedCount = notificationSend.FailedCount,
            PendingCount = pendingCount,
            LastUpdated = Clock.Now,
            LastSyncedToDatabase = Clock.Now, // Initial load is already synced
            Version = 1
        };

        await Cache.SetAsync(
            cacheKey,
            cacheItem,
            new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = CacheExpiration },
            cancellationToken: cancellationToken);

        return cacheItem;
    }

    /// <summary>
    /// Checks if the cached statistics should be synced to database based on time threshold
    /// </summary>
    public virtual async Task<bool> ShouldSyncToDatabaseAsync(
        Guid notificationSendId,
        CancellationToken cancellationToken = default)
    {
        // Only reads the cache; it neither seeds a missing item nor takes the lock.
        var cacheKey = NotificationSendStatisticsCacheItem.GetCacheKey(notificationSendId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        if (cacheItem == null)
        {
            // Without a cached item there is nothing to write back, so the answer is false.
            return false;
        }

        // Sync if never synced or if MaxSyncInterval has passed
        if (!cacheItem.LastSyncedToDatabase.HasValue)
        {
            return true;
        }

        // e.g. last synced at 10:00: at 10:04 the gap is 4 minutes and the result is false; at
        // 10:05 it reaches MaxSyncInterval and the result is true.
        var timeSinceLastSync = Clock.Now - cacheItem.LastSyncedToDatabase.Value;
        return timeSinceLastSync >= MaxSyncInterval;
    }

    /// <summary>
    /// Syncs cached statistics to database
    /// </summary>
    public virtual async Task SyncToDatabaseAsync(
        Guid notificationSendId,
        CancellationToken cancellationToken = default)
    {
        // Held until the synced item is written back, so no increment made meanwhile is lost.
        await using var lockHandle = await AcquireStatisticsLockAsync(notificationSendId, cancellationToken);
        var cacheKey = NotificationSendStatisticsCacheItem.GetCacheKey(notificationSendId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        if (cacheItem == null)
        {
            // A send with no cached item has no counts to copy, so the database is not touched.
            return;
        }

        var notificationSend = await NotificationSendRepository.GetAsync(notificationSendId, cancellationToken: cancellationToken);
        if (notificationSend == null)
        {
            // If the record no longer exists, the cached item is left as it is.
            return;
        }

        // Update statistics
        notificationSend.IncrementSentCount(cacheItem.SentCount - notificationSend.SentCount);
        // Like the sent total just before it, each counter moves by the cache-minus-record
        // difference. For example, a cached SuccessCount of 80 against 65 stored adds 15, and
        // equal totals add 0. PendingCount is never copied to the record.
        notificationSend.IncrementSuccessCount(cacheItem.SuccessCount - notificationSend.SuccessCount);
        notificationSend.IncrementFailedCount(cacheItem.FailedCount - notificationSend.FailedCount);

        // The record is saved before the item is marked synced, so a failed save leaves
        // LastSyncedToDatabase unchanged and the send stays due.
        await NotificationSendRepository.UpdateAsync(notificationSend, cancellationToken: cancellationToken);

        // Update cache to mark as synced
        cacheItem.LastSyncedToDatabase = Clock.Now;
        // Writing the item back stores the new sync time and renews the 24-hour expiry.
        await Cache.SetAsync(
            cacheKey,
            cacheItem,
            new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = CacheExpiration },
            cancellationToken: cancellationToken);

        Logger.LogDebug(
            "Synchronized statistics for NotificationSend {NotificationSendId}: Sent={Sent}, Success={Success}, Failed={Failed}",
            notificationSendId,
            cacheItem.SentCount,
            cacheItem.SuccessCount,
            cacheItem.FailedCount);
    }

    /// <summary>
    /// Clears the cached statistics
    /// </summary>
    public virtual async Task ClearCacheAsync(
        Guid notificationSendId,
        CancellationToken cancellationToken = default)
    {
        // Removes the item without taking the lock. The next increment or read seeds a new item
        // from the database, so counts not yet synced are dropped.
        var cacheKey = NotificationSendStatisticsCacheItem.GetCacheKey(notificationSendId);
        await Cache.RemoveAsync(cacheKey, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Syncs all active notification sends (Processing status) to database during shutdown.
    /// Should be called to prevent statistics loss on graceful shutdown.
    /// </summary>
    public virtual async Task SyncAllActiveNotificationSendsAsync(
        CancellationToken cancellationToken = default)
    {
        // The outer catch covers loading the list and rethrows after logging, while failures of
        // single sends are handled inside the loop.
        try
        {
            // Get all active notification sends from database (they are the source of status changes)
            var allNotificationSends = await NotificationSendRepository.GetListAsync(
                includeDetails: false,
                cancellationToken: cancellationToken);

            // Filtering happens in memory after loading every send, and only sends still
            // Processing are written back.
            var activeNotificationSends = allNotificationSends
                .Where(ns => ns.Status == NotificationSendStatus.Processing)
                .ToList();

            if (!activeNotificationSends.Any())
            {
                Logger.LogInformation("No active notification sends to sync during shutdown");
                return;
            }

            Logger.LogInformation(
                "Syncing {Count} active notification sends to database during shutdown",
                activeNotificationSends.Count);

            var syncedCount = 0;
            var failedCount = 0;

            // Sends are synced one after another, each under its own lock. A failure is counted
            // and logged, and the loop moves on to the next send.
            foreach (var notificationSend in activeNotificationSends)
            {
                try
                {
                    await SyncToDatabaseAsync(notificationSend.Id, cancellationToken);
                    syncedCount++;
                }
                catch (Exception ex)
                {
                    failedCount++;
                    Logger.LogError(
                        ex,
                        "Failed to sync statistics for NotificationSend {NotificationSendId} during shutdown",
                        notificationSend.Id);
                }
            }

            Logger.LogInformation(
                "Completed syncing active notification sends: {SyncedCount} succeeded, {FailedCount} failed",
                syncedCount,
                failedCount);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error syncing active notification sends during shutdown");
            throw;
        }
    }

    /// <summary>
    /// Internal helper method for incrementing counters
    /// </summary>
    protected virtual async Task<int> IncrementCounterAsync(
        Guid notificationSendId,
        Func<NotificationSendStatisticsCacheItem, int> incrementAction,
        CancellationToken cancellationToken = default)
    {
        // Shared by the success and failed counters, with the same lock, seeding and write-back as
        // IncrementSentCountAsync; only the change itself comes from the caller.
        await using var lockHandle = await AcquireStatisticsLockAsync(notificationSendId, cancellationToken);
        var cacheKey = NotificationSendStatisticsCacheItem.GetCacheKey(notificationSendId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        if (cacheItem == null)
        {
            // Load from database
            var notificationSend = await NotificationSendRepository.GetAsync(notificationSendId, cancellationToken: cancellationToken);
            if (notificationSend == null)
            {
                throw new InvalidOperationException($"NotificationSend {notificationSendId} not found");
            }

            cacheItem = new NotificationSendStatisticsCacheItem
            {
                NotificationSendId = notificationSend.Id,
                TenantId = notificationSend.TenantId,
                SentCount = notificationSend.SentCount,
                SuccessCount = notificationSend.SuccessCount,
                FailedCount = notificationSend.FailedCount,
                PendingCount = await NotificationSendUserRepository.GetPendingCountAsync(notificationSendId, cancellationToken),
                LastUpdated = Clock.Now,
                LastSyncedToDatabase = Clock.Now, // Initial load is already synced
                Version = 1
            };
        }

        // The action's return value is kept as the result before LastUpdated and Version change,
        // so callers get the new counter value.
        var result = incrementAction(cacheItem);
        cacheItem.LastUpdated = Clock.Now;
        cacheItem.Version++;

        await Cache.SetAsync(
            cacheKey,
            cacheItem,
            new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = CacheExpiration },
            cancellationToken: cancellationToken);

        return result;
    }

    /// <summary>
    /// The send's statistics lock, so reads and writes of its cache item do not overlap. Throws
    /// when it is not acquired in time.
    /// </summary>
    protected virtual async Task<IVcpDistributedLockHandle> AcquireStatisticsLockAsync(
        Guid notificationSendId,
        CancellationToken cancellationToken = default)
    {
        // The lock name carries the send id, so each send has its own lock. TryAcquireAsync waits
        // up to ten seconds, and a null handle becomes an InvalidOperationException. The caller
        // owns the returned handle and releases it by disposing it.
        return await DistributedLock.TryAcquireAsync($"notification_send_stats_{notificationSendId}", TimeSpan.FromSeconds(10), cancellationToken)
            ?? throw new InvalidOperationException($"Could not acquire the statistics lock of NotificationSend {notificationSendId}");
    }
}
