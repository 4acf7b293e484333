/*
 * Answers app notification queries from the in-memory store. Each query filters every stored
 * entity, runs synchronously and returns a completed task. The cancellation tokens are not used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Domain.Repositories;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public class AppNotificationRepository : InMemoryRepository<AppNotification, Guid>, IAppNotificationRepository, ITransientDependency
{
    public AppNotificationRepository(InMemoryDataStore store) : base(store)
    {
    }

    /// <summary>
    /// Pending notifications, and Processing ones whose send started before the threshold.
    /// </summary>
    public Task<List<AppNotification>> GetPendingNotificationsAsync(DateTime stuckThreshold, int maxCount, CancellationToken cancellationToken = default)
    {
        // Because && binds tighter than ||, a row qualifies when it is Pending, or when it is
        // Processing and its SendStartedAt is earlier than stuckThreshold. Take then keeps the
        // first maxCount matches in store order.
        return Task.FromResult(GetEntities()
            .Where(n => n.Status == AppNotificationStatus.Pending
                        || n.Status == AppNotificationStatus.Processing && n.SendStartedAt < stuckThreshold)
            .Take(maxCount)
            .ToList());
    }

    public Task<List<AppNotification>> GetProcessingNotificationsAsync(CancellationToken cancellationToken = default)
    {
        // Skipping none and taking up to int.MaxValue returns every Processing notification.
        return GetProcessingNotificationsAsync(0, int.MaxValue, cancellationToken);
    }

    public Task<List<AppNotification>> GetProcessingNotificationsAsync(int skipCount, int maxResultCount, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(GetEntities()
            .Where(n => n.Status == AppNotificationStatus.Processing)
            .Skip(skipCount)
            .Take(maxResultCount)
            .ToList());
    }
}
