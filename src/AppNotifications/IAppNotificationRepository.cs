/*
 * Repository contract for app notifications. It adds queries for pending notifications, limited by
 * a stuck-time threshold and a maximum count. It also queries notifications being processed,
 * either all at once or paged by skip and max count.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.Domain.Repositories;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public interface IAppNotificationRepository: IRepository<AppNotification, Guid>
{
    Task<List<AppNotification>> GetPendingNotificationsAsync(
        DateTime stuckThreshold,
        int maxCount,
        CancellationToken cancellationToken = default);
    
    Task<List<AppNotification>> GetProcessingNotificationsAsync(CancellationToken cancellationToken = default);
    
    Task<List<AppNotification>> GetProcessingNotificationsAsync(int skipCount, int maxResultCount, CancellationToken cancellationToken = default);
}
