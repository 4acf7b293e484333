/*
 * Adds the Pending-row queries of one notification send to the generic repository: a count of the
 * rows, and a list capped at maxResultCount.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.Domain.Repositories;

namespace EvreVex.Vcp.MessageService.NotificationSends;

public interface INotificationSendUserRepository : IRepository<NotificationSendUser, Guid>
{
    Task<int> GetPendingCountAsync(
        Guid notificationSendId,
        CancellationToken cancellationToken = default);

    Task<List<NotificationSendUser>> GetPendingListAsync(
        Guid notificationSendId,
        int maxResultCount,
        CancellationToken cancellationToken = default);
}
