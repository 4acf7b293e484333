/*
 * Creates bulk notification sends and runs them. CreateAndPrepareNotificationAsync stores a
 * Pending send and one NotificationSendUser row for each user of the target crowd.
 * SendNotificationAsync marks the send Processing and calls SendBatchAsync until the statistics
 * cache reports no pending users. It then marks the send Completed and syncs the statistics to the
 * database. It writes each status change in its own unit of work and keeps the result in a memory
 * cache for five minutes, which it reads first to skip sends already running or done. An exception
 * while sending marks the send Failed, clears its cache entry and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Verto.Vcp;
using Verto.Vcp.Auditing;
using Verto.Vcp.Domain.Services;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Guids;
using Verto.Vcp.TextTemplating;
using Verto.Vcp.Uow;
using EvreVex.Vcp.Notifications;

namespace EvreVex.Vcp.MessageService.NotificationSends;

public partial class NotificationSendManager : DomainService, ITransientDependency
{
    /// <summary>
    /// Resolved lazily on first use rather than through the constructor; it fills the creation
    /// audit fields on the per-user rows.
    /// </summary>
    protected IAuditPropertySetter AuditPropertySetter => LazyServiceProvider.LazyGetRequiredService<IAuditPropertySetter>();
    protected INotificationSendRepository NotificationSendRepository { get; }
    protected INotificationSendUserRepository NotificationSendUserRepository { get; }
    protected UserCrowdManager UserCrowdManager { get; }
    protected INotificationSender NotificationSender { get; }
    protected INotificationDefinitionManager NotificationDefinitionManager { get; }
    protected ITemplateContentProvider TemplateContentProvider { get; }
    protected IUnitOfWorkManager UnitOfWorkManager { get; }
    protected NotificationSendStatisticsCache StatisticsCache { get; }
    /// <summary>
    /// Resolved lazily; holds copies of NotificationSend entities keyed by send id.
    /// </summary>
    protected IMemoryCache NotificationSendMemoryCache => LazyServiceProvider.LazyGetRequiredService<IMemoryCache>();
    /// <summary>
    /// Absolute lifetime of a cached send: an entry is dropped five minutes after it was set,
    /// however often it is read.
    /// </summary>
    private static readonly TimeSpan NotificationSendCacheExpiration = TimeSpan.FromMinutes(5);

    public NotificationSendManager(
        INotificationSendRepository notificationSendRepository,
        INotificationSendUserRepository notificationSendUserRepository,
        UserCrowdManager userCrowdManager,
        INotificationSender notificationSender,
        INotificationDefinitionManager notificationDefinitionManager,
        ITemplateContentProvider templateContentProvider,
        IGuidGenerator guidGenerator,
        IUnitOfWorkManager unitOfWorkManager,
        NotificationSendStatisticsCache statisticsCache)
    {
        NotificationSendRepository = notificationSendRepository;
        NotificationSendUserRepository = notificationSendUserRepository;
        UserCrowdManager = userCrowdManager;
        NotificationSender = notificationSender;
        NotificationDefinitionManager = notificationDefinitionManager;
        TemplateContentProvider = templateContentProvider;
        UnitOfWorkManager = unitOfWorkManager;
        StatisticsCache = statisticsCache;
    }

    /// <summary>
    /// Builds the send and its recipient rows but does not start sending. If the crowd is empty, it
    /// returns a stored send already marked Failed instead of throwing.
    /// </summary>
    public virtual async Task<NotificationSend> CreateAndPrepareNotificationAsync(
        string notificationName,
        string templateName,
        string userCrowdCluster,
        string userCrowd,
        NotificationSeverity severity,
        string culture,
        string fromUser,
        List<string> providers,
        Guid? tenantId = null,
        Dictionary<string, object>? extraData = null,
        CancellationToken cancellationToken = default)
    {
        var notificationSend = new NotificationSend(
            GuidGenerator.Create(),
            tenantId,
            notificationName,
            templateName,
            userCrowdCluster,
            userCrowd,
            severity,
            culture,
            fromUser,
            providers,
            extraData);

        await NotificationSendRepository.InsertAsync(notificationSend, false, cancellationToken).ConfigureAwait(false);

        // Passes 0 and int.MaxValue as the paging arguments, so the whole crowd is requested in
        // one call. The first tuple item is discarded.
        var (_, users) = await UserCrowdManager.GetUsersAsync(userCrowdCluster, userCrowd, 0, int.MaxValue)
            .ConfigureAwait(false);

        // An empty crowd is not reported as an error: the send keeps TotalUsers at 0, is marked
        // Failed with its completion time, and is returned.
        if (!users.Any())
        {
            Logger.LogWarning("No users found for UserCrowd {UserCrowdCluster}/{UserCrowd}", userCrowdCluster, userCrowd);
            notificationSend.SetTotalUsers(0);
            notificationSend.MarkAsFailed(Clock.Now);
            await NotificationSendRepository.UpdateAsync(notificationSend, false, cancellationToken).ConfigureAwait(false);
            return notificationSend;
        }

        var notificationSendUsers = new List<NotificationSendUser>();
        foreach (var user in users)
        {
            // Builds one recipient row for each returned user, linked to the send by its id and
            // carrying the same tenant; a user listed twice gets two rows.
            var notificationSendUser = new NotificationSendUser(
                GuidGenerator.Create(),
                tenantId,
                notificationSend.Id,
                user.UserId,
                user.UserName);

            AuditPropertySetter.SetCreationProperties(notificationSendUser);

            notificationSendUsers.Add(notificationSendUser);
        }

        await NotificationSendUserRepository.InsertManyAsync(notificationSendUsers, false, cancellationToken).ConfigureAwait(false);
        // TotalUsers equals the number of recipient rows built above.
        notificationSend.SetTotalUsers(users.Count);
        await NotificationSendRepository.UpdateAsync(notificationSend, false, cancellationToken).ConfigureAwait(false);

        Logger.LogInformation(
            "Created NotificationSend {NotificationSendId} with {TotalUsers} users",
            notificationSend.Id,
            users.Count);

        return notificationSend;
    }

    /// <summary>
    /// Runs a prepared send to its end. The send moves to Processing, then to Completed on success
    /// or to Failed on any exception. Each change is completed in its own unit of work before the
    /// next step, and the entity from that write is cached again.
    /// </summary>
    public virtual async Task SendNotificationAsync(Guid notificationSendId, CancellationToken cancellationToken = default)
    {
        var cacheKey = $"notification_send_{notificationSendId}";
        // A cache hit skips the database. A miss loads the send with details in a short unit of
        // work and caches the result only when it is non-null.
        if (!NotificationSendMemoryCache.TryGetValue(cacheKey, out NotificationSend? notificationSend))
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                notificationSend = await NotificationSendRepository.GetAsync(notificationSendId, includeDetails: true, cancellationToken)
                    .ConfigureAwait(false);
                await uow.CompleteAsync().ConfigureAwait(false);
            }

            if (notificationSend != null)
            {
                NotificationSendMemoryCache.Set(
                    cacheKey,
                    notificationSend,
                    new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = NotificationSendCacheExpiration });
            }
        }

        // Guard against starting a send twice. It reads the cached copy, which can be up to five
        // minutes old, so it sees the last status cached in this process rather than the database.
        // Pending and Failed sends go on.
        if (notificationSend.Status == NotificationSendStatus.Processing || notificationSend.Status == NotificationSendStatus.Completed)
        {
            Logger.LogWarning(
                "NotificationSend {NotificationSendId} is already in status {Status}",
                notificationSendId,
                notificationSend.Status);
            return;
        }

        using (var uow = UnitOfWorkManager.Begin())
        {
            // Reloads the send instead of writing the cached instance, so Processing is applied to
            // the current stored row.
            notificationSend = await NotificationSendRepository.GetAsync(notificationSendId, includeDetails: true, cancellationToken)
                .ConfigureAwait(false);
            notificationSend.MarkAsProcessing(Clock.Now);
            await NotificationSendRepository.UpdateAsync(notificationSend, false, cancellationToken).ConfigureAwait(false);
            await uow.CompleteAsync().ConfigureAwait(false);
        }

        // Caches the Processing copy right away, so another call within five minutes stops at the
        // guard above.
        NotificationSendMemoryCache.Set(
            cacheKey,
            notificationSend,
            new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = NotificationSendCacheExpiration });

        try
        {
            // Loops until the statistics cache reports no pending recipients, giving
            // SendBatchAsync a batch size of 500 each round. The loop ends only when the pending
            // count reaches zero or an exception is thrown.
            var hasMoreUsers = true;

            while (hasMoreUsers)
            {
                await SendBatchAsync(notificationSend, 500, cancellationToken).ConfigureAwait(false);

                var pendingCount = await StatisticsCache.GetPendingCountAsync(notificationSendId, cancellationToken)
                    .ConfigureAwait(false);
                hasMoreUsers = pendingCount > 0;

                Logger.LogInformation(
                    "NotificationSend {NotificationSendId}: Processed batch. Pending: {PendingCount}",
                    notificationSendId,
                    pendingCount);
            }

            using (var uow = UnitOfWorkManager.Begin())
            {
                // Reloads before marking Completed, so the write starts from the stored row and
                // not from the copy taken before the batches ran.
                notificationSend = await NotificationSendRepository.GetAsync(notificationSendId, includeDetails: true, cancellationToken)
                    .ConfigureAwait(false);
                notificationSend.MarkAsCompleted(Clock.Now);
                await NotificationSendRepository.UpdateAsync(notificationSend, false, cancellationToken).ConfigureAwait(false);
                await uow.CompleteAsync().ConfigureAwait(false);
            }

            NotificationSendMemoryCache.Set(
                cacheKey,
                notificationSend,
                new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = NotificationSendCacheExpiration });

            // Statistics are synced after the Completed write. If this sync throws, the catch
            // below overwrites Completed with Failed.
            await StatisticsCache.SyncToDatabaseAsync(notificationSendId, cancellationToken).ConfigureAwait(false);

            // The counters logged are the ones read at the reload above, before the sync.
            Logger.LogInformation(
                "NotificationSend {NotificationSendId} completed. Total: {Total}, Sent: {Sent}, Success: {Success}, Failed: {Failed}",
                notificationSendId,
                notificationSend.TotalUsers,
                notificationSend.SentCount,
                notificationSend.SuccessCount,
                notificationSend.FailedCount);
        }
        catch (Exception ex)
        {
            // The error is logged before the Failed write, so it is recorded even if that write
            // itself throws.
            Logger.LogError(ex, "Error sending NotificationSend {NotificationSendId}", notificationSendId);
            using (var uow = UnitOfWorkManager.Begin())
            {
                // Reloads the row so Failed is written over the current stored state. The caller's
                // token is not passed, so a cancelled send is still saved as Failed.
                notificationSend = await NotificationSendRepository.GetAsync(notificationSendId, includeDetails: true, CancellationToken.None)
                    .ConfigureAwait(false);
                notificationSend.MarkAsFailed(Clock.Now);
                await NotificationSendRepository.UpdateAsync(notificationSend, false, CancellationToken.None).ConfigureAwait(false);
                await uow.CompleteAsync().ConfigureAwait(false);
            }

            // Drops the cached Processing copy, so a retry reads the Failed send and starts again.
            NotificationSendMemoryCache.Remove(cacheKey);
            // Rethrows with the original stack trace, so the caller still sees the failure after
            // the send is marked Failed.
            throw;
        }
    }

    /// <summary>
    /// Returns true for HTTP request, socket and timeout exceptions found at any depth of the
    /// InnerException chain. For example, an InvalidOperationException wrapping an IOException that
    /// wraps a SocketException gives true, and an ArgumentException with no inner exception gives
    /// false. Only InnerException is followed, so for an AggregateException only its first inner
    /// exception is checked.
    /// </summary>
    protected virtual bool IsTransientNotificationError(Exception ex)
    {
        return ex is HttpRequestException ||
               ex is SocketException ||
               ex is TimeoutException ||
               (ex.InnerException != null && IsTransientNotificationError(ex.InnerException));
    }
}
