/*
 * Repository contract for per-user app notification records, queried by notification id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.Domain.Repositories;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public interface IAppNotificationUserRepository : IRepository<AppNotificationUser, Guid>
{
    /// <summary>
    /// Pages through Pending records, 500 at a time unless told otherwise.
    /// </summary>
    Task<List<AppNotificationUser>> GetPendingByAppNotificationIdAsync(
        Guid appNotificationId,
        int skipCount = 0,
        int maxResultCount = 500,
        CancellationToken cancellationToken = default);
    
    Task<int> GetPendingCountAsync(
        Guid appNotificationId,
        CancellationToken cancellationToken = default);
        
    /// <summary>
    /// Counts records still Pending or Sending, which differs from GetPendingCountAsync by also
    /// including sends in progress.
    /// </summary>
    Task<int> GetPendingOrSendingCountAsync(
        Guid appNotificationId,
        CancellationToken cancellationToken = default);
        
    /// <summary>
    /// Optional status filter and sorting, default page size 100. GetCountByAppNotificationIdAsync
    /// takes the same filter for a matching total.
    /// </summary>
    Task<List<AppNotificationUser>> GetListByAppNotificationIdAsync(
        Guid appNotificationId,
        AppNotificationUserStatus? status = null,
        string sorting = null,
        int skipCount = 0,
        int maxResultCount = 100,
        CancellationToken cancellationToken = default);
        
    Task<int> GetCountByAppNotificationIdAsync(
        Guid appNotificationId,
        AppNotificationUserStatus? status = null,
        CancellationToken cancellationToken = default);
        
    Task<AppNotificationUserStatistics> GetStatisticsByAppNotificationIdAsync(
        Guid appNotificationId,
        CancellationToken cancellationToken = default);
}
