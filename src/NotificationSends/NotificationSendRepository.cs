/*
 * Answers notification send queries from the in-memory store, filtering every stored send
 * synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Domain.Repositories;

namespace EvreVex.Vcp.MessageService.NotificationSends;

public class NotificationSendRepository : InMemoryRepository<NotificationSend, Guid>, INotificationSendRepository, ITransientDependency
{
    public NotificationSendRepository(InMemoryDataStore store) : base(store)
    {
    }

    public Task<List<NotificationSend>> GetPendingNotificationsAsync(DateTime stuckSince, int maxCount, CancellationToken cancellationToken = default)
    {
        // && binds tighter than ||, so a send qualifies when it is Pending, or when it is
        // Processing with SendStartedAt earlier than stuckSince. For example, with stuckSince ten
        // minutes ago, a send started eleven minutes ago is picked up again.
        return Task.FromResult(GetEntities()
            .Where(n => n.Status == NotificationSendStatus.Pending
                        || n.Status == NotificationSendStatus.Processing && n.SendStartedAt < stuckSince)
            .Take(maxCount)
            .ToList());
    }
}
