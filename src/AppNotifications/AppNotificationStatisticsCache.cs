/*
 * Keeps each notification's send statistics in a distributed cache and writes them back to the
 * database. On a cache miss the item is rebuilt from the stored notification plus the pending-user
 * count. Each counter change takes the notification's distributed lock, reads the item, changes
 * it, raises Version and writes it back with a new 24-hour expiry. SyncToDatabaseAsync copies the
 * cached counters onto the stored entity. RefreshStatisticsFromUsersAsync instead rebuilds the
 * counters from user rows and also sets the notification's status. SyncAllActiveNotificationsAsync
 * runs the sync over every notification the repository reports as processing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Verto.Vcp.Caching;
using Verto.Vcp.Domain.Services;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Uow;
using Verto.Vcp.DistributedLocking;

namespace EvreVex.Vcp.MessageService.AppNotifications;

/// <summary>
/// Service to manage AppNotification statistics using distributed cache + database persistence
/// </summary>
public class AppNotificationStatisticsCache : DomainService, ITransientDependency
{
    /// <summary>
    /// Holds one item per notification, keyed by AppNotificationStatisticsCacheItem.GetCacheKey of
    /// its id.
    /// </summary>
    protected IDistributedCache<AppNotificationStatisticsCacheItem> Cache { get; }
    protected IAppNotificationRepository AppNotificationRepository { get; }
    /// <summary>
    /// These three are resolved lazily through LazyServiceProvider on first use, not passed to the
    /// constructor.
    /// </summary>
    protected IAppNotificationUserRepository AppNotificationUserRepository => LazyServiceProvider.LazyGetRequiredService<IAppNotificationUserRepository>();
    protected IVcpDistributedLock DistributedLock => LazyServiceProvider.LazyGetRequiredService<IVcpDistributedLock>();
    protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();

    /// <summary>
    /// Applied as an absolute expiry on every write, so each write restarts a 24-hour lifetime. An
    /// item left untouched that long drops out and is rebuilt from the database on its next access.
    /// </summary>
    private static readonly TimeSpan CacheExpiration = TimeSpan.FromHours(24);
    /// <summary>
    /// ShouldSyncToDatabaseAsync compares against this: an item whose last sync is 5 minutes old or
    /// older reports that it is due.
    /// </summary>
    private static readonly TimeSpan MaxSyncInterval = TimeSpan.FromMinutes(5);

    public AppNotificationStatisticsCache(
        IDistributedCache<AppNotificationStatisticsCacheItem> cache,
        IAppNotificationRepository appNotificationRepository)
    {
        Cache = cache;
        AppNotificationRepository = appNotificationRepository;
    }

    /// <summary>
    /// Increment the sent count for an AppNotification
    /// </summary>
    public virtual async Task<int> IncrementSentCountAsync(
        Guid appNotificationId,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        // Held across the whole read, change and write until the method returns. Two concurrent
        // increments on one notification therefore cannot both read the same value and lose one.
        // It throws if not acquired within 10 seconds.
        await using var lockHandle = await AcquireStatisticsLockAsync(appNotificationId, cancellationToken);
        var cacheKey = AppNotificationStatisticsCacheItem.GetCacheKey(appNotificationId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        // On a miss the item is seeded from the stored counters and the pending count of user
        // rows. LastSyncedToDatabase is set to now, so the seeded values count as already
        // persisted.
        if (cacheItem == null)
        {
            // Load from database
            var appNotification = await AppNotificationRepository.GetAsync(appNotificationId, cancellationToken: cancellationToken);
            // A missing notification throws instead of seeding an empty item.
            if (appNotification == null)
            {
                throw new InvalidOperationException($"AppNotification {appNotificationId} not found");
            }

            cacheItem = new AppNotificationStatisticsCacheItem
            {
                AppNotificationId = appNotification.Id,
                TenantId = appNotification.TenantId,
                SentCount = appNotification.SentCount,
                SuccessCount = appNotification.SuccessCount,
                FailedCount = appNotification.FailedCount,
                PendingCount = await AppNotificationUserRepository.GetPendingCountAsync(appNotificationId, cancellationToken),
                LastUpdated = Clock.Now,
                LastSyncedToDatabase = Clock.Now,
                Version = 1
            };
        }

        // Increment sent count
        cacheItem.SentCount += count;
        cacheItem.LastUpdated = Clock.Now;
        // Version is 1 on a seeded item, so the first change after a miss leaves it at 2.
        cacheItem.Version++;

        await Cache.SetAsync(cacheKey, cacheItem, new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheExpiration
        }, cancellationToken: cancellationToken);

        // Example: stored SentCount is 40, nothing is cached and count is 1. The item is seeded
        // with 40, becomes 41, and 41 is returned. The database keeps 40 until SyncToDatabaseAsync
        // runs.
        return cacheItem.SentCount;
    }

    /// <summary>
    /// Increment the success count for an AppNotification
    /// </summary>
    public virtual async Task<int> IncrementSuccessCountAsync(
        Guid appNotificationId,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        // A compound assignment evaluates to the new value, which IncrementCounterAsync returns.
        // For example, SuccessCount 7 with count 3 gives 10.
        return await IncrementCounterAsync(appNotificationId, item => item.SuccessCount += count, cancellationToken);
    }

    /// <summary>
    /// Increment the failed count for an AppNotification
    /// </summary>
    public virtual async Task<int> IncrementFailedCountAsync(
        Guid appNotificationId,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        // Same path as the success counter; only FailedCount changes.
        return await IncrementCounterAsync(appNotificationId, item => item.FailedCount += count, cancellationToken);
    }

    /// <summary>
    /// Increment the pending count for an AppNotification
    /// </summary>
    public virtual async Task<int> IncrementPendingCountAsync(
        Guid appNotificationId,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        // Same lock name as the other counters, so pending changes are serialized with sent,
        // success and failed changes on the same notification.
        await using var lockHandle = await AcquireStatisticsLockAsync(appNotificationId, cancellationToken);
        var cacheKey = AppNotificationStatisticsCacheItem.GetCacheKey(appNotificationId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        if (cacheItem == null)
        {
            // Load from database
            var appNotification = await AppNotificationRepository.GetAsync(appNotificationId, cancellationToken: cancellationToken);
            if (appNotification == null)
            {
                throw new InvalidOperationException($"AppNotification {appNotificationId} not found");
            }

            var pendingCount = await AppNotificationUserRepository.GetPendingCountAsync(appNotificationId, cancellationToken);

            cacheItem = new AppNotificationStatisticsCacheItem
            {
                AppNotificationId = appNotification.Id,
                TenantId = appNotification.TenantId,
                SentCount = appNotification.SentCount,
                SuccessCount = appNotification.SuccessCount,
                FailedCount = appNotification.FailedCount,
                PendingCount = pendingCount,
                LastUpdated = Clock.Now,
                LastSyncedToDatabase = Clock.Now,
                Version = 1
            };
        }

        // Increment pending count
        cacheItem.PendingCount += count;
        // PendingCount above took count with its sign, so a negative count from
        // DecrementPendingCountAsync lowers it.
        cacheItem.LastUpdated = Clock.Now;
        cacheItem.Version++;

        await Cache.SetAsync(cacheKey, cacheItem, new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheExpiration
        }, cancellationToken: cancellationToken);

        // Example: pending 10 and DecrementPendingCountAsync with count 3 gives 10 + (-3) = 7,
        // which is returned.
        return cacheItem.PendingCount;
    }

    /// <summary>
    /// Decrement the pending count for an AppNotification
    /// </summary>
    public virtual async Task<int> DecrementPendingCountAsync(
        Guid appNotificationId,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        // Negates count and reuses the increment path, so it takes the same lock and seeds the
        // same way on a miss.
        return await IncrementPendingCountAsync(appNotificationId, -count, cancellationToken);
    }

    /// <summary>
    /// Get the current pending count from cache or database
    /// </summary>
    public virtual async Task<int> GetPendingCountAsync(
        Guid appNotificationId,
        CancellationToken cancellationToken = default)
    {
        // GetStatisticsAsync gives null only when the repository returns no notification;
        // otherwise it returns the cached or a freshly seeded item.
        var cacheItem = await GetStatisticsAsync(appNotificationId, cancellationToken);
        if (cacheItem != null)
        {
            return cacheItem.PendingCount;
        }

        // Load from database as fallback
        return await AppNotificationUserRepository.GetPendingCountAsync(appNotificationId, cancellationToken);
    }

    /// <summary>
    /// Get the current statistics from cache
    /// </summary>
    public virtual async Task<AppNotificationStatisticsCacheItem> GetStatisticsAsync(
        Guid appNotificationId,
        CancellationToken cancellationToken = default)
    {
        // Unlike the counter methods, this reads and seeds without taking the statistics lock.
        var cacheKey = AppNotificationStatisticsCacheItem.GetCacheKey(appNotificationId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        if (cacheItem != null)
        {
            return cacheItem;
        }

        // Load from database
        var appNotification = await AppNotificationRepository.GetAsync(appNotificationId, cancellationToken: cancellationToken);
        if (appNotification == null)
        {
            // Returns null here, where the counter methods throw for a missing notification.
            return null;
        }

        var pendingCount = await AppNotificationUserRepository.GetPendingCountAsync(appNotificationId, cancellationToken);

        cacheItem = new AppNotificationStatisticsCacheItem
        {
            AppNotificationId = appNotification.Id,
            TenantId = appNotification.TenantId,
            SentCount = appNotification.SentCount,
            SuccessCount = appNotification.SuccessCount,
            FailedCount = appNotification.FailedCount,
            PendingCount = pendingCount,
            LastUpdated = Clock.Now,
            LastSyncedToDatabase = Clock.Now,
            Version = 1
        };

        // The seeded item is stored, so later reads and increments start from it instead of the
        // database.
        await Cache.SetAsync(cacheKey, cacheItem, new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheExpiration
        }, cancellationToken: cancellationToken);

        return cacheItem;
    }

    /// <summary>
    /// Check if cache needs to be synced to database
    /// </summary>
    public virtual async Task<bool> ShouldSyncToDatabaseAsync(
        Guid appNotificationId,
        CancellationToken cancellationToken = default)
    {
        // Example: an item last synced 4 minutes ago gives false; at 5 minutes or more it gives
        // true.
        var cacheKey = AppNotificationStatisticsCacheItem.GetCacheKey(appNotificationId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        if (cacheItem == null)
        {
            // With no cached item there is nothing unsynced to write, so nothing is due.
            return false;
        }

        // A missing sync time counts as never synced, so the item is due at once.
        if (!cacheItem.LastSyncedToDatabase.HasValue)
        {
            return true;
        }

        // Sync if max interval has passed since last sync
        return Clock.Now - cacheItem.LastSyncedToDatabase.Value >= MaxSyncInterval;
    }

    /// <summary>
    /// Sync cached statistics to database
    /// </summary>
    public virtual async Task SyncToDatabaseAsync(
        Guid appNotificationId,
        CancellationToken cancellationToken = default)
    {
        // Held until the synced item is written back, so no increment made meanwhile is lost.
        await using var lockHandle = await AcquireStatisticsLockAsync(appNotificationId, cancellationToken);
        var cacheKey = AppNotificationStatisticsCacheItem.GetCacheKey(appNotificationId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        if (cacheItem == null)
        {
            // Returns without touching the database when nothing is cached.
            return;
        }

        // Update database
        using (var uow = UnitOfWorkManager.Begin(requiresNew: true))
        {
            // The read and write run in a new unit of work. The counters are committed on their
            // own, independent of any unit of work the caller has open.
            var appNotification = await AppNotificationRepository.GetAsync(appNotificationId, cancellationToken: cancellationToken);
            if (appNotification == null)
            {
                return;
            }

            // Update counters
            appNotification.IncrementSentCount(cacheItem.SentCount - appNotification.SentCount);
            // Each counter receives the gap between its cached and stored value. For example, a
            // cached SentCount of 120 against a stored 100 passes 20. PendingCount is not
            // persisted here.
            appNotification.IncrementSuccessCount(cacheItem.SuccessCount - appNotification.SuccessCount);
            appNotification.IncrementFailedCount(cacheItem.FailedCount - appNotification.FailedCount);

            await AppNotificationRepository.UpdateAsync(appNotification, cancellationToken: cancellationToken);
            // If completing throws, the exception skips the sync-time update below, so
            // ShouldSyncToDatabaseAsync still reports the item as due.
            await uow.CompleteAsync();
        }

        // Update last synced time
        cacheItem.LastSyncedToDatabase = Clock.Now;
        // Written while the lock is still held, with the counters unchanged. Increments waiting on
        // the lock then apply to this item.
        await Cache.SetAsync(cacheKey, cacheItem, new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheExpiration
        }, cancellationToken: cancellationToken);

        Logger.LogDebug("Synchronized statistics for AppNotification {AppNotificationId}: Sent={Sent}, Success={Success}, Failed={Failed}",
            appNotificationId, cacheItem.SentCount, cacheItem.SuccessCount, cacheItem.FailedCount);
    }

    /// <summary>
    /// Clear cached statistics
    /// </summary>
    public virtual async Task ClearCacheAsync(
        Guid appNotificationId,
        CancellationToken cancellationToken = default)
    {
        var cacheKey = AppNotificationStatisticsCacheItem.GetCacheKey(appNotificationId);
        // No lock is taken. The next access rebuilds the item from the stored entity, so cached
        // increments not yet written by SyncToDatabaseAsync are not carried over.
        await Cache.RemoveAsync(cacheKey, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Refresh statistics from AppNotificationUser statuses (single source of truth)
    /// </summary>
    [UnitOfWork]
    public virtual async Task RefreshStatisticsFromUsersAsync(
        Guid appNotificationId,
        CancellationToken cancellationToken = default)
    {
        // Acquire distributed lock for this notification during sync
        var lockName = $"stats_sync_{appNotificationId}";
        // Uses the same lock name as AcquireStatisticsLockAsync, so a refresh excludes concurrent
        // counter changes. Unlike that helper, failing to get the lock within 10 seconds logs a
        // warning and returns instead of throwing.
        await using var lockHandle = await DistributedLock.TryAcquireAsync(lockName, TimeSpan.FromSeconds(10), cancellationToken);
        
        if (lockHandle == null)
        {
            Logger.LogWarning("Could not acquire lock for statistics sync of notification {AppNotificationId}", appNotificationId);
            return;
        }

        // Get the latest statistics from AppNotificationUser table (single source of truth)

        var userStats = await AppNotificationUserRepository.GetStatisticsByAppNotificationIdAsync(appNotificationId, cancellationToken);
        // User-row statistics are read first; every counter and status decision below is derived
        // from them.
        var appNotification = await AppNotificationRepository.GetAsync(appNotificationId, cancellationToken: cancellationToken);
        if (appNotification == null)
        {
            return;
        }

        // Update AppNotification with the latest statistics
        appNotification.IncrementSentCount(userStats.TotalCount - appNotification.SentCount);
        // Each counter receives the gap to the user-row value. SentCount is measured against
        // TotalCount, the number of all user rows. For example, TotalCount 50 against a stored
        // SentCount of 45 passes 5.
        appNotification.IncrementSuccessCount(userStats.SucceededCount - appNotification.SuccessCount);
        appNotification.IncrementFailedCount(userStats.FailedCount - appNotification.FailedCount);
        
        
        // If we still have pending or processing messages, set status back to Processing
        int sleepTimeSeconds = 20; // The seconds to delay the sync update
        
        // Example: pending 0 and processing 2 count as active work. The notification goes back to
        // Processing, and both its next processing time and its next sync time are set 20 seconds
        // from now.
        var hasActiveWork = userStats.PendingCount > 0 || userStats.ProcessingCount > 0;
        if (hasActiveWork)
        {
            appNotification.SetProcessing();
            appNotification.ProcessAfterDateTime = Clock.Now.AddSeconds(sleepTimeSeconds);
            appNotification.SetAppNotificationNextSyncTime(Clock.Now.Add(TimeSpan.FromSeconds(sleepTimeSeconds)), tryMarkCompleted: true);
            Logger.LogInformation("Keeping notification in Processing status:{AppNotificationId}", appNotificationId);
        }

        // With non-negative counts exactly one of the two branches runs. Pending 0 and processing
        // 0 mark the notification sent and clear its next sync time.
        if (userStats.PendingCount == 0 && userStats.ProcessingCount == 0)
        {
            // All users have completed, mark as sent
            appNotification.MarkAsSent();
            appNotification.SetAppNotificationNextSyncTime(null);
            Logger.LogInformation("Marking AppNotification {AppNotificationId} as Sent - no active work", appNotificationId);
        }

        
        

        // Saved within the unit of work the [UnitOfWork] attribute opens around this method. The
        // early returns above leave the entity unchanged.
        await AppNotificationRepository.UpdateAsync(appNotification, cancellationToken: cancellationToken);

        // Update cache with latest values
        var cacheItem = new AppNotificationStatisticsCacheItem
        {
            AppNotificationId = appNotification.Id,
            TenantId = appNotification.TenantId,
            SentCount = appNotification.SentCount,
            SuccessCount = appNotification.SuccessCount,
            FailedCount = appNotification.FailedCount,
            PendingCount = userStats.PendingCount,
            LastUpdated = Clock.Now,
            LastSyncedToDatabase = Clock.Now,
            Version = 1
        };

        // The cached item is replaced outright, with Version reset to 1 and LastSyncedToDatabase
        // set to now. Counts cached before the refresh give way to the values derived from user
        // rows, and no sync is due for the next 5 minutes.
        var cacheKey = AppNotificationStatisticsCacheItem.GetCacheKey(appNotificationId);
        await Cache.SetAsync(cacheKey, cacheItem, new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheExpiration
        }, cancellationToken: cancellationToken);
        
        

        // The logged figures come from userStats, not from the cache item just written.
        Logger.LogDebug(
            "Refreshed statistics from DB for AppNotification {AppNotificationId}: Sent={Sent}, Success={Success}, Failed={Failed}, Pending={Pending}",
            appNotificationId,
            userStats.TotalCount,
            userStats.SucceededCount,
            userStats.FailedCount,
            userStats.PendingCount);
    }

    /// <summary>
    /// Sync all active notifications during shutdown to ensure statistics are persisted
    /// </summary>
    public virtual async Task SyncAllActiveNotificationsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Only notifications the repository returns as processing are synced; others keep
            // whatever is cached.
            var processingNotifications = await AppNotificationRepository.GetProcessingNotificationsAsync(cancellationToken);
            
            if (!processingNotifications.Any())
            {
                Logger.LogInformation("No active notifications to sync during shutdown");
                return;
            }

            Logger.LogInformation("Syncing {Count} active notifications to database during shutdown", 
                processingNotifications.Count);

            var syncedCount = 0;
            var failedCount = 0;

            // Each sync takes its own lock and unit of work. A failure is counted and logged, and
            // the loop moves on to the next notification.
            foreach (var notification in processingNotifications)
            {
                try
                {
                    // Sync to database
                    await SyncToDatabaseAsync(notification.Id, cancellationToken);
                    syncedCount++;
                }
                catch (Exception ex)
                {
                    failedCount++;
                    Logger.LogError(ex, "Failed to sync statistics for AppNotification {AppNotificationId} during shutdown", 
                        notification.Id);
                }
            }

            Logger.LogInformation("Completed syncing active notifications: {SyncedCount} succeeded, {FailedCount} failed", 
                syncedCount, failedCount);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error syncing active notifications during shutdown");
            // Only failures outside the per-notification loop, such as the repository query, reach
            // here; they are rethrown after logging.
            throw;
        }
    }

    #region Private Methods

    /// <summary>
    /// Generic method to increment counters
    /// </summary>
    protected virtual async Task<int> IncrementCounterAsync(
        Guid appNotificationId,
        Func<AppNotificationStatisticsCacheItem, int> incrementAction,
        CancellationToken cancellationToken = default)
    {
        // The shared path for the success and failed counters. Locking, seeding and writing match
        // IncrementSentCountAsync; the caller's lambda decides which field changes.
        await using var lockHandle = await AcquireStatisticsLockAsync(appNotificationId, cancellationToken);
        var cacheKey = AppNotificationStatisticsCacheItem.GetCacheKey(appNotificationId);
        var cacheItem = await Cache.GetAsync(cacheKey, cancellationToken: cancellationToken);

        if (cacheItem == null)
        {
            // Load from database
            var appNotification = await AppNotificationRepository.GetAsync(appNotificationId, cancellationToken: cancellationToken);
            if (appNotification == null)
            {
                throw new InvalidOperationException($"AppNotification {appNotificationId} not found");
            }

            cacheItem = new AppNotificationStatisticsCacheItem
            {
                AppNotificationId = appNotification.Id,
                TenantId = appNotification.TenantId,
                SentCount = appNotification.SentCount,
                SuccessCount = appNotification.SuccessCount,
                FailedCount = appNotification.FailedCount,
                PendingCount = await AppNotificationUserRepository.GetPendingCountAsync(appNotificationId, cancellationToken),
                LastUpdated = Clock.Now,
                LastSyncedToDatabase = Clock.Now,
                Version = 1
            };
        }

        // Apply increment
        var result = incrementAction(cacheItem);
        cacheItem.LastUpdated = Clock.Now;
        cacheItem.Version++;

        await Cache.SetAsync(cacheKey, cacheItem, new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheExpiration
        }, cancellationToken: cancellationToken);

        // Returns what the lambda returned, which is the changed counter's new value, not Version
        // or another field.
        return result;
    }

    /// <summary>
    /// The notification's statistics lock, also taken by RefreshStatisticsFromUsersAsync, so reads
    /// and writes of its cache item do not overlap. Throws when it is not acquired in time.
    /// </summary>
    protected virtual async Task<IVcpDistributedLockHandle> AcquireStatisticsLockAsync(
        Guid appNotificationId,
        CancellationToken cancellationToken = default)
    {
        // TryAcquireAsync waits up to 10 seconds and gives null if the lock is not obtained. The
        // ?? turns that into an exception, so no caller of this helper proceeds without the lock.
        return await DistributedLock.TryAcquireAsync($"stats_sync_{appNotificationId}", TimeSpan.FromSeconds(10), cancellationToken)
            ?? throw new InvalidOperationException($"Could not acquire the statistics lock of AppNotification {appNotificationId}");
    }

    #endregion
}
