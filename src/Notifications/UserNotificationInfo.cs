/*
 * Flat data carrier that pairs a notification's details with one user's read state. It has no
 * behavior, and every property can be set freely.
 */
using System;
using Verto.Vcp.MultiTenancy;
using Verto.Vcp.Data;
using EvreVex.Vcp.Notifications;

namespace EvreVex.Vcp.MessageService.Notifications;

public class UserNotificationInfo
{
    public Guid? TenantId { get; set; }
    public string Name { get; set; }
    public long Id { get; set; }
    public ExtraPropertyDictionary ExtraProperties { get; set; }
    public string NotificationTypeName { get; set; }

    public DateTime CreationTime { get; set; }
    public NotificationType Type { get; set; }
    public NotificationContentType ContentType { get; set; }
    public NotificationSeverity Severity { get; set; }
    public NotificationReadState State { get; set; }
}
