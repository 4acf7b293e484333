/*
 * Answers the pending-row queries of notification sends from the in-memory store. Both queries
 * build on GetPending, which filters all rows by send id and Pending status. The cancellation
 * tokens are not used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Domain.Repositories;

namespace EvreVex.Vcp.MessageService.NotificationSends;

public class NotificationSendUserRepository : InMemoryRepository<NotificationSendUser, Guid>, INotificationSendUserRepository, ITransientDependency
{
    public NotificationSendUserRepository(InMemoryDataStore store) : base(store)
    {
    }

    public Task<int> GetPendingCountAsync(Guid notificationSendId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(GetPending(notificationSendId).Count());
    }

    public Task<List<NotificationSendUser>> GetPendingListAsync(Guid notificationSendId, int maxResultCount, CancellationToken cancellationToken = default)
    {
        // Takes the first maxResultCount Pending rows in store order, with no skip. A caller
        // reaches later rows only after earlier ones leave Pending, which SendBatchAsync does by
        // marking them Sent or Failed.
        return Task.FromResult(GetPending(notificationSendId).Take(maxResultCount).ToList());
    }

    protected IEnumerable<NotificationSendUser> GetPending(Guid notificationSendId)
    {
        return GetEntities().Where(u => u.NotificationSendId == notificationSendId && u.Status == NotificationSendUserStatus.Pending);
    }
}
