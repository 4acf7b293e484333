using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.Domain.Repositories;

namespace EvreVex.Vcp.MessageService.NotificationSends;

public interface INotificationSendRepository : IRepository<NotificationSend, Guid>
{
    /// <summary>
    /// Pending sends, and Processing ones whose send started before stuckSince.
    /// </summary>
    Task<List<NotificationSend>> GetPendingNotificationsAsync(
        DateTime stuckSince,
        int maxCount,
        CancellationToken cancellationToken = default);
}
