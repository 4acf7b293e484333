/*
 * Manages app push notifications from creation through delivery. Creating a notification stores it
 * and enqueues a background job; that job's work, PrepareUsersAsync, turns a user crowd snapshot
 * into stored recipient rows, one per device token, in batches of 1000, records the total and
 * publishes a prepared event. Sending runs SendNotificationAsync, which repeatedly takes up to 500
 * pending rows, sends them through SendMessagesSafelyAsync, stores each outcome, raises counters
 * on the notification and the statistics cache, and publishes progress until no rows remain
 * pending. PrepareUsersAsync and SendUserNotificationAsync take the same lock key
 * AppNotification_{id}, so at most one of them works on a given notification at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Verto.Vcp.Auditing;
using Verto.Vcp.BackgroundJobs;
using Verto.Vcp.DistributedLocking;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Domain.Services;
using Verto.Vcp.EventBus.Distributed;
using Verto.Vcp.Guids;
using Verto.Vcp.Uow;
using EvreVex.Vcp.Notifications;
using EvreVex.Vcp.Notifications.AppNotifications;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public partial class AppNotificationManager : DomainService, ITransientDependency
{
    private static readonly TimeSpan AppNotificationCacheExpiration = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Resolved lazily on first access rather than injected; it stamps creation audit fields on the
    /// recipient rows this class builds itself.
    /// </summary>
    protected IAuditPropertySetter AuditPropertySetter => LazyServiceProvider.LazyGetRequiredService<IAuditPropertySetter>();
    protected IAppNotificationRepository AppNotificationRepository { get; }
    protected IAppNotificationUserRepository AppNotificationUserRepository { get; }
    protected UserCrowdManager UserCrowdManager { get; }
    protected IUserDeviceTokenStore UserDeviceTokenStore { get; }
    protected IAppNotificationSender AppNotificationSender { get; }
    protected IUnitOfWorkManager UnitOfWorkManager { get; }
    protected IDistributedEventBus DistributedEventBus { get; }
    protected IBackgroundJobManager BackgroundJobManager { get; }
    protected AppNotificationStatisticsCache StatisticsCache { get; }
    /// <summary>
    /// Resolved lazily; PrepareUsersAsync and SendUserNotificationAsync acquire the same
    /// per-notification key through it.
    /// </summary>
    protected IVcpDistributedLock DistributedLock => LazyServiceProvider.LazyGetRequiredService<IVcpDistributedLock>();
    protected IMemoryCache AppNotificationMemoryCache => LazyServiceProvider.LazyGetRequiredService<IMemoryCache>();
    /// <summary>
    /// Filled once from CurrentValue in the constructor, so option changes made later reach only
    /// instances created after them.
    /// </summary>
    protected AppNotificationUserProcessingOptions UserProcessingOptions { get; }

    public AppNotificationManager(
        IAppNotificationRepository appNotificationRepository,
        IAppNotificationUserRepository appNotificationUserRepository,
        UserCrowdManager userCrowdManager,
        IUserDeviceTokenStore userDeviceTokenStore,
        IAppNotificationSender appNotificationSender,
        IGuidGenerator guidGenerator,
        IUnitOfWorkManager unitOfWorkManager,
        IDistributedEventBus distributedEventBus,
        IBackgroundJobManager backgroundJobManager,
        AppNotificationStatisticsCache statisticsCache,
        IOptionsMonitor<AppNotificationUserProcessingOptions> userProcessingOptions)
    {
        AppNotificationRepository = appNotificationRepository;
        AppNotificationUserRepository = appNotificationUserRepository;
        UserCrowdManager = userCrowdManager;
        UserDeviceTokenStore = userDeviceTokenStore;
        AppNotificationSender = appNotificationSender;
        UnitOfWorkManager = unitOfWorkManager;
        DistributedEventBus = distributedEventBus;
        BackgroundJobManager = backgroundJobManager;
        StatisticsCache = statisticsCache;
        UserProcessingOptions = userProcessingOptions.CurrentValue;
    }

    /// <summary>
    /// Persists a new notification and schedules user preparation; it returns the entity right
    /// away, before any recipients exist.
    /// </summary>
    public virtual async Task<AppNotification> CreateAndPrepareNotificationAsync(
        string title,
        string message,
        string userCrowdCluster,
        string userCrowd,
        Guid? tenantId = null,
        Dictionary<string, object> extraData = null,
        CancellationToken cancellationToken = default)
    {
        var appNotification = new AppNotification(GuidGenerator.Create(), tenantId, title, message, userCrowdCluster, userCrowd, extraData);
        await AppNotificationRepository.InsertAsync(appNotification, cancellationToken: cancellationToken).ConfigureAwait(false);

        // The job args get an empty dictionary when extraData is null, while the entity receives
        // extraData exactly as passed.
        var jobArgs = new AppNotificationPrepareUsersJobArgs(appNotification.Id, tenantId, userCrowdCluster, userCrowd, extraData ?? new Dictionary<string, object>());

        // Inside an ambient unit of work the enqueue waits until that unit completes, so the job
        // cannot start before the notification row is committed, and a unit that fails enqueues
        // nothing. Without an ambient unit the job is enqueued at once.
        if (UnitOfWorkManager.Current != null)
        {
        #pragma warning disable MA0100
            UnitOfWorkManager.Current.OnCompleted(async () =>
                await BackgroundJobManager.EnqueueAsync(jobArgs, BackgroundJobPriority.Normal).ConfigureAwait(false));
        #pragma warning restore MA0100
        }
        else
        {
            await BackgroundJobManager.EnqueueAsync(jobArgs, BackgroundJobPriority.Normal).ConfigureAwait(false);
        }

        Logger.LogInformation(
            "Created AppNotification {AppNotificationId} and enqueued preparation job",
            appNotification.Id);

        return appNotification;
    }

    /// <summary>
    /// Expands the crowd into recipient rows. When the lock is already held the method returns
    /// without work or error, so a second job for the same notification does nothing while the
    /// first is running.
    /// </summary>
    public virtual async Task PrepareUsersAsync(
        Guid appNotificationId,
        Guid? tenantId,
        string userCrowdCluster,
        string userCrowd,
        Dictionary<string, object> extraData,
        CancellationToken cancellationToken = default)
    {
        var distributedLockKey = $"AppNotification_{appNotificationId}";
        var distributedLock = await DistributedLock.TryAcquireAsync(
            distributedLockKey,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        if (distributedLock != null)
        {
            await using (distributedLock.ConfigureAwait(false))
            {
                // The crowd is read once as a snapshot; users joining it afterwards are not
                // included in this notification.
                var snapshot = await UserCrowdManager.GetSnapshotAsync(userCrowdCluster, userCrowd, cancellationToken).ConfigureAwait(false);
                var cursor = snapshot.Cursor;
                var users = snapshot.Users;
                const int batchSize = 1000;
                var totalUsers = users.Count;

                Logger.LogInformation(
                    "AppNotification {AppNotificationId}: Found {UserCount} users in UserCrowd {UserCrowd} with cursor {Cursor}",
                    appNotificationId,
                    totalUsers,
                    userCrowd,
                    cursor);

                var appNotification = await AppNotificationRepository.GetAsync(appNotificationId, cancellationToken: cancellationToken).ConfigureAwait(false);

                // With 2500 users, i takes 0, 1000 and 2000, giving batches of 1000, 1000 and 500;
                // the progress log then reports 1000, 2000 and Math.Min(3000, 2500) = 2500.
                for (var i = 0; i < totalUsers; i += batchSize)
                {
                    var batch = users.Skip(i).Take(batchSize).ToList();
                    // Each batch commits in its own new unit of work, so rows from finished
                    // batches stay saved even if a later batch throws.
                    var unitOfWork = UnitOfWorkManager.Begin(requiresNew: true);

                    using (unitOfWork)
                    {
                        var userNotifications = new List<AppNotificationUserInfo>();

                        var userIds = batch.Select(u => u.UserId).ToList();
                        // Tokens for the whole batch come from one lookup keyed by user id,
                        // instead of one call per user.
                        var userDeviceTokens = await UserDeviceTokenStore
                            .GetBindRegistrationTokensByUserAsync(userIds, cancellationToken)
                            .ConfigureAwait(false);

                        foreach (var user in batch)
                        {
                            // A user missing from the lookup gets null tokens, which
                            // AddUserNotificationsBatchAsync stores as a single skipped row.
                            var deviceTokens = userDeviceTokens.GetValueOrDefault(user.UserId);
                            userNotifications.Add(new AppNotificationUserInfo
                            {
                                UserId = user.UserId,
                                UserName = user.UserName ?? "",
                                DeviceTokens = deviceTokens
                            });
                        }

                        await AddUserNotificationsBatchWithUowAsync(
                            appNotificationId,
                            tenantId,
                            userNotifications,
                            cancellationToken).ConfigureAwait(false);

                        await unitOfWork.CompleteAsync(cancellationToken).ConfigureAwait(false);
                        Logger.LogInformation(
                            "AppNotification {AppNotificationId}: Processed batch of {BatchSize} users ({ProcessedCount}/{TotalCount})",
                            appNotificationId,
                            batch.Count,
                            Math.Min(i + batchSize, totalUsers),
                            totalUsers);
                    }
                }

                // Runs after every batch has committed, so the stored recipient count it reads
                // includes all batches.
                await CompleteUserPreparationAsync(appNotificationId, tenantId, cancellationToken).ConfigureAwait(false);

                // The prepared event is published only when an ambient unit of work exists and
                // later completes; with none, Current is null and no event goes out.
                UnitOfWorkManager.Current?.OnCompleted(async () =>
                    await DistributedEventBus.PublishAsync(
                        new AppNotificationUsersPreparedEto(
                            appNotification.Id,
                            appNotification.TenantId,
                            appNotification.TotalUsers)).ConfigureAwait(false));

                Logger.LogInformation(
                    "AppNotification {AppNotificationId}: Prepared {UserCount} users for UserCrowd {UserCrowd}",
                    appNotificationId,
                    totalUsers,
                    userCrowd);
            }
        }
    }

    /// <summary>
    /// Opens another new unit inside the caller's batch unit, so this batch's inserts are saved
    /// when this inner unit completes.
    /// </summary>
    private async Task AddUserNotificationsBatchWithUowAsync(
        Guid appNotificationId,
        Guid? tenantId,
        List<AppNotificationUserInfo> users,
        CancellationToken cancellationToken = default)
    {
        using var uow = UnitOfWorkManager.Begin(requiresNew: true);
        await AddUserNotificationsBatchAsync(appNotificationId, tenantId, users, cancellationToken).ConfigureAwait(false);
        await uow.CompleteAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Builds recipient rows for one batch: one row per device token, or one skipped row with a
    /// null token when a user has none. For example, user A with two tokens and user B with none
    /// give three rows, two for A and one skipped row for B, all inserted in one call.
    /// </summary>
    public virtual async Task AddUserNotificationsBatchAsync(
        Guid appNotificationId,
        Guid? tenantId,
        List<AppNotificationUserInfo> users,
        CancellationToken cancellationToken = default)
    {
        var appNotification = await AppNotificationRepository.GetAsync(appNotificationId, cancellationToken: cancellationToken).ConfigureAwait(false);
        var appNotificationUsers = new List<AppNotificationUser>();

        foreach (var user in users)
        {
            // A null token collection and an empty one are handled the same way.
            if (user.DeviceTokens == null || !user.DeviceTokens.Any())
            {
                var skippedUser = new AppNotificationUser(
                    GuidGenerator.Create(),
                    tenantId,
                    appNotification.Id,
                    user.UserId,
                    user.UserName,
                    null);

                skippedUser.MarkAsSkipped("No device token found");
                AuditPropertySetter.SetCreationProperties(skippedUser);
                appNotificationUsers.Add(skippedUser);
                continue;
            }

            foreach (var deviceToken in user.DeviceTokens)
            {
                var appNotificationUser = new AppNotificationUser(
                    GuidGenerator.Create(),
                    tenantId,
                    appNotification.Id,
                    user.UserId,
                    user.UserName,
                    deviceToken);

                AuditPropertySetter.SetCreationProperties(appNotificationUser);
                appNotificationUsers.Add(appNotificationUser);
            }
        }

        await AppNotificationUserRepository.InsertManyAsync(appNotificationUsers, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Only rows still Pending after construction raise the cache's pending count, so skipped
        // rows never add to it and a batch with none skips the cache call.
        var pendingCount = appNotificationUsers.Count(u => u.Status == AppNotificationUserStatus.Pending);
        if (pendingCount > 0)
        {
            await StatisticsCache.IncrementPendingCountAsync(appNotificationId, pendingCount, cancellationToken).ConfigureAwait(false);
        }

        Logger.LogInformation(
            "Added {Count} notification users ({PendingCount} pending) for {UserCount} users in batch for AppNotification {AppNotificationId}",
            appNotificationUsers.Count,
            pendingCount,
            users.Count,
            appNotificationId);
    }

    /// <summary>
    /// Sets TotalUsers from the repository's count of recipient rows for this notification, not
    /// from the number of crowd members, and saves it at once with autoSave.
    /// </summary>
    public virtual async Task CompleteUserPreparationAsync(Guid appNotificationId, Guid? tenantId, CancellationToken cancellationToken = default)
    {
        var appNotification = await AppNotificationRepository.GetAsync(appNotificationId, cancellationToken: cancellationToken).ConfigureAwait(false);
        var recipientCount = await AppNotificationUserRepository.GetCountByAppNotificationIdAsync(appNotificationId, cancellationToken: cancellationToken).ConfigureAwait(false);
        appNotification.SetTotalUsers(recipientCount);
        await AppNotificationRepository.UpdateAsync(appNotification, autoSave: true, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the full send for the notification only when the per-notification lock is free,
    /// otherwise returns quietly; await using accepts a null lock and releases a real one when the
    /// block ends.
    /// </summary>
    public virtual async Task SendUserNotificationAsync(
        Guid appNotificationId,
        Guid appNotificationUserId,
        CancellationToken cancellationToken = default)
    {
        var distributedLockKey = $"AppNotification_{appNotificationId}";

        await using (var distributedLock = await DistributedLock.TryAcquireAsync(
            distributedLockKey,
            cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            if (distributedLock != null)
            {
                await SendNotificationAsync(appNotificationId, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Sends every pending recipient in rounds of up to 500. A notification already Sending or Sent
    /// only logs a warning, so repeated calls after the first do not send twice.
    /// </summary>
    [UnitOfWork]
    public virtual async Task SendNotificationAsync(Guid appNotificationId, CancellationToken cancellationToken = default)
    {
        var appNotification = await AppNotificationRepository.GetAsync(appNotificationId, cancellationToken: cancellationToken).ConfigureAwait(false);
        
        if (appNotification.Status is AppNotificationStatus.Sending or AppNotificationStatus.Sent)
        {
            Logger.LogWarning("AppNotification {AppNotificationId} is already in status {Status}", appNotificationId, appNotification.Status);
            return;
        }

        // The status change is saved with autoSave before any message goes out.
        appNotification.MarkAsProcessing(Clock.Now);
        await AppNotificationRepository.UpdateAsync(appNotification, autoSave: true, cancellationToken: cancellationToken).ConfigureAwait(false);

        try
        {
            var hasMore = true;
            var batchSize = 500;

            // The loop ends only when the repository reports no pending rows, so a row left
            // Pending by one round is fetched again in the next.
            while (hasMore)
            {
                await SendBatchAsync(appNotification, batchSize, cancellationToken).ConfigureAwait(false);
                
                // Check if there are more pending users
                var pendingCount = await AppNotificationUserRepository.GetPendingCountAsync(appNotificationId, cancellationToken).ConfigureAwait(false);
                hasMore = pendingCount > 0;

                Logger.LogInformation(
                    "AppNotification {AppNotificationId}: Processed batch. Pending: {PendingCount}",
                    appNotificationId, pendingCount);
            }

            appNotification.MarkAsCompleted(Clock.Now);
            await AppNotificationRepository.UpdateAsync(appNotification, autoSave: true, cancellationToken: cancellationToken).ConfigureAwait(false);

            Logger.LogInformation(
                "AppNotification {AppNotificationId} completed. Total: {Total}, Sent: {Sent}, Success: {Success}, Failed: {Failed}",
                appNotificationId,
                appNotification.TotalUsers,
                appNotification.SentCount,
                appNotification.SuccessCount,
                appNotification.FailedCount);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, marks the notification failed and saves that
            // state before rethrowing, so callers still see the original error.
            Logger.LogError(ex, "Error sending AppNotification {AppNotificationId}", appNotificationId);
            appNotification.MarkAsFailed(Clock.Now);
            await AppNotificationRepository.UpdateAsync(appNotification, autoSave: true, cancellationToken: cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Claims one recipient in its own non-transactional unit. It returns (null, false) when the
    /// row belongs to another notification or is no longer Pending. A row with a blank token is
    /// marked skipped, saved, counted once in the cache's sent count, and also yields (null,
    /// false). Any other row is moved to sending and returned with WasPending true, because only
    /// Pending rows reach that branch.
    /// </summary>
    protected virtual async Task<(AppNotificationUser User, bool WasPending)> GetAppNotificationUserForSendAsync(
        Guid appNotificationId,
        Guid appNotificationUserId,
        CancellationToken cancellationToken)
    {
        var wasPending = false;
        var noDeviceToken = false;
        AppNotificationUser appNotificationUser;
        using (var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: false))
        {
            appNotificationUser = await AppNotificationUserRepository.GetAsync(appNotificationUserId, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (appNotificationUser.AppNotificationId != appNotificationId)
            {
                Logger.LogWarning("AppNotificationUser {UserNotificationId} does not belong to AppNotification {NotificationId}", appNotificationUserId, appNotificationId);
                // The unit is completed before the early return so it ends normally rather than
                // being disposed unfinished.
                await uow.CompleteAsync().ConfigureAwait(false);
                return (null, false);
            }
            if (appNotificationUser.Status != AppNotificationUserStatus.Pending)
            {
                Logger.LogWarning("AppNotificationUser {UserNotificationId} is already in status {Status}", appNotificationUserId, appNotificationUser.Status);
                await uow.CompleteAsync().ConfigureAwait(false);
                return (null, false);
            }

            if (string.IsNullOrWhiteSpace(appNotificationUser.DeviceToken))
            {
                appNotificationUser.MarkAsSkipped("No device token found");
                noDeviceToken = true;
            }
            else
            {
                wasPending = appNotificationUser.Status == AppNotificationUserStatus.Pending;
                appNotificationUser.MarkAsSending();
            }

            await AppNotificationUserRepository.UpdateAsync(appNotificationUser, cancellationToken: cancellationToken).ConfigureAwait(false);
            await uow.CompleteAsync().ConfigureAwait(false);
        }
        // The cache is incremented only after the unit has completed, so the skipped status is
        // already saved.
        if (noDeviceToken)
        {
            await StatisticsCache.IncrementSentCountAsync(appNotificationId, 1, cancellationToken).ConfigureAwait(false);

            return (null, false);
        }

        return (appNotificationUser, wasPending);
    }

    /// <summary>
    /// Sends one round: loads up to batchSize pending rows, sends them, then records every outcome
    /// and counter in a new non-transactional unit.
    /// </summary>
    protected virtual async Task SendBatchAsync(
        AppNotification appNotification,
        int batchSize,
        CancellationToken cancellationToken = default)
    {
        var pendingUsers = await AppNotificationUserRepository.GetPendingByAppNotificationIdAsync(
            appNotification.Id,
            maxResultCount: batchSize,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // An empty page returns before any sending, updates, counter changes or events.
        if (pendingUsers.Count == 0)
        {
            return;
        }

        var results = await SendMessagesSafelyAsync(appNotification, pendingUsers, cancellationToken).ConfigureAwait(false);

        using (var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: false))
        {
            var successCount = 0;
            var failedCount = 0;
            var invalidTokenCount = 0;
            // Outcomes are matched to rows by token; results with blank tokens are dropped, and
            // when several results share a token only the first is kept, so two rows with the same
            // token receive the same outcome.
            var resultsByToken = results
                .Where(r => !string.IsNullOrWhiteSpace(r.Token))
                .GroupBy(r => r.Token)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var user in pendingUsers)
            {
                if (string.IsNullOrWhiteSpace(user.DeviceToken))
                {
                    user.MarkAsSkipped("No device token found");
                    continue;
                }

                // A row whose token has no result keeps its current status and counts as neither
                // success nor failure.
                if (!resultsByToken.TryGetValue(user.DeviceToken, out var result) || result == null)
                {
                    continue;
                }

                if (result.IsSuccess)
                {
                    user.MarkAsSent(result.MessageId, Clock.Now, result.Token);
                    successCount++;
                }
                else
                {
                    user.MarkAsFailed(Clock.Now, result.FailureReason, result.ErrorMessage, result.Token);
                    failedCount++;

                    // Invalid tokens are a subset of failures: three failures, one of them for an
                    // invalid token, report Failed 3 and InvalidToken 1.
                    if (result.IsInvalidToken)
                    {
                        invalidTokenCount++;
                    }
                }
            }

            await AppNotificationUserRepository.UpdateManyAsync(pendingUsers, cancellationToken: cancellationToken).ConfigureAwait(false);
            
            Logger.LogInformation(
                "Batch complete for AppNotification {AppNotificationId}. Success: {Success}, Failed: {Failed}, InvalidToken: {InvalidToken}",
                appNotification.Id,
                successCount,
                failedCount,
                invalidTokenCount);

            // The sent counters grow by the whole page, including skipped and unmatched rows,
            // while success and failure grow only by matched outcomes; a page of 500 rows with 480
            // successes and 15 failures adds 500 sent.
            await StatisticsCache.IncrementSentCountAsync(appNotification.Id, pendingUsers.Count, cancellationToken).ConfigureAwait(false);
            
            appNotification.IncrementSentCount(pendingUsers.Count);
            appNotification.IncrementSuccessCount(successCount);
            appNotification.IncrementFailedCount(failedCount);
            await AppNotificationRepository.UpdateAsync(appNotification, cancellationToken: cancellationToken).ConfigureAwait(false);

            await DistributedEventBus.PublishAsync(
                new AppNotificationProgressEto(
                    appNotification.Id,
                    appNotification.TenantId,
                    pendingUsers.Count,
                    successCount,
                    failedCount,
                    invalidTokenCount)).ConfigureAwait(false);

            // Completing the unit last saves the row updates and the notification counters
            // together at the end of the round.
            await uow.CompleteAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Counts HttpRequestException, SocketException and TimeoutException as transient and checks
    /// the InnerException chain recursively. Because &amp;&amp; binds tighter than ||, an outer
    /// exception of any type returns true when an inner one matches; an InvalidOperationException
    /// wrapping a TimeoutException gives true, and a chain ending with no match gives false.
    /// </summary>
    protected virtual bool IsTransientFcmError(Exception ex)
    {
        return ex is HttpRequestException or
               System.Net.Sockets.SocketException or
               TimeoutException ||
               ex.InnerException != null && IsTransientFcmError(ex.InnerException);
    }
}
