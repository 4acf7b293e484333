/*
 * Links one user to one notification by id and tracks whether that user has read it, within an
 * optional tenant.
 */
using System;
using Verto.Vcp;
using Verto.Vcp.Domain.Entities;
using Verto.Vcp.MultiTenancy;
using EvreVex.Vcp.Notifications;

namespace EvreVex.Vcp.MessageService.Notifications;

public class UserNotification : Entity<long>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid UserId { get; protected set; }
    public virtual long NotificationId { get; protected set; }
    public virtual NotificationReadState ReadStatus { get; protected set; }

    protected UserNotification()
    {
    }

    public UserNotification(
        long notificationId,
        Guid userId,
        Guid? tenantId = null)
    {
        UserId = userId;
        NotificationId = notificationId;
        // A new link always starts Unread. ChangeReadState later sets any state without checking
        // the transition.
        ReadStatus = NotificationReadState.Unread;

        TenantId = tenantId;
    }

    public void ChangeReadState(NotificationReadState readStatus)
    {
        ReadStatus = readStatus;
    }
}
