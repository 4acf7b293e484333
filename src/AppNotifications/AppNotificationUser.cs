/*
 * Entity recording one user's delivery of one app notification in a tenant. It carries the device
 * token, the message id returned by the sender, and any error. A new record starts Pending and
 * becomes Skipped at once when it has no device token. After that, the Mark methods move it to
 * Sending, Sent, Failed or Skipped. Setters are protected, so state changes only through the
 * constructor and these methods.
 */
using System;
using JetBrains.Annotations;
using Verto.Vcp.Domain.Entities.Auditing;
using Verto.Vcp.MultiTenancy;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public class AppNotificationUser : CreationAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }

    public Guid AppNotificationId { get; protected set; }

    public Guid UserId { get; protected set; }

    public string UserName { get; protected set; }

    public AppNotificationUserStatus Status { get; protected set; }

    public DateTime? SentAt { get; protected set; }

    public string AppMessageId { get; protected set; }

    public string ErrorCode { get; protected set; }

    public string ErrorMessage { get; protected set; }
    
    public string DeviceToken { get; protected set; }

    /// <summary>
    /// Parameterless constructor kept protected, so outside code cannot create a record without
    /// ids.
    /// </summary>
    protected AppNotificationUser()
    {
    }

    public AppNotificationUser(
        Guid id,
        Guid? tenantId,
        Guid appNotificationId,
        Guid userId,
        string userName = null,
        string deviceToken = null) : base(id)
    {
        TenantId = tenantId;
        AppNotificationId = appNotificationId;
        UserId = userId;
        UserName = userName;
        DeviceToken = deviceToken;
        // Pending is set first and may be replaced by Skipped just below. A null or empty token
        // therefore yields Skipped with the reason in ErrorMessage.
        Status = AppNotificationUserStatus.Pending;

        // Automatically mark as skipped if no device token is found
        // This avoids further processing for notifications that can't be delivered
        if (string.IsNullOrEmpty(DeviceToken))
        {
            MarkAsSkipped("No device token found");
        }
    }
    public void SetDeviceToken(string deviceToken)
    {
        DeviceToken = deviceToken;
    }

    public void MarkAsSending()
    {
        Status = AppNotificationUserStatus.Sending;
    }
    
    /// <summary>
    /// Stores the send time and the sender's message id. DeviceToken is replaced by the argument,
    /// so a call without one leaves it null.
    /// </summary>
    public void MarkAsSent(string appMessageId,DateTime time,[CanBeNull] string deviceToken = null)
    {
        Status = AppNotificationUserStatus.Sent;
        SentAt = time;
        AppMessageId = appMessageId;
        DeviceToken = deviceToken;
    }
    
    /// <summary>
    /// Records the attempt time in SentAt as well, plus the error code and text. DeviceToken is
    /// again replaced by the argument.
    /// </summary>
    public void MarkAsFailed(DateTime time,string errorCode,string errorMessage,[CanBeNull] string deviceToken = null)
    {
        Status = AppNotificationUserStatus.Failed;
        SentAt = time;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
        DeviceToken = deviceToken;
    }
    
    /// <summary>
    /// Leaves SentAt untouched and puts the reason in ErrorMessage, the same field a failure uses.
    /// </summary>
    public void MarkAsSkipped(string reason)
    {
        Status = AppNotificationUserStatus.Skipped;
        ErrorMessage = reason;
    }
}
