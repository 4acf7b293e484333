/*
 * Tracks one recipient's delivery within a notification send, keeping that recipient's status and
 * its sent time, notification ID or error details. The constructor starts each record at Pending,
 * and the Mark methods move it to Sending, Sent, Failed or Skipped. Each Mark method overwrites
 * Status without checking the current one. Sent and Failed stamp SentAt with the caller's time,
 * while Sending and Skipped leave it unchanged.
 */
using System;
using Verto.Vcp.Domain.Entities.Auditing;
using Verto.Vcp.MultiTenancy;

namespace EvreVex.Vcp.MessageService.NotificationSends;

/// <summary>
/// 通知发送任务的用户附属表
/// 每个实体对应一条 NotificationSend 下某个接收用户的发送记录
/// </summary>
public class NotificationSendUser : CreationAuditedEntity<Guid>, IMultiTenant
{
    /// <summary>租户隔离字段</summary>
    public Guid? TenantId { get; protected set; }

    /// <summary>外键 -> NotificationSend.Id</summary>
    public Guid NotificationSendId { get; protected set; }

    /// <summary>接收用户 ID</summary>
    public Guid UserId { get; protected set; }

    /// <summary>用户名快照，方便后台展示，不做 join</summary>
    public string UserName { get; protected set; }

    /// <summary>该用户维度的发送状态</summary>
    public NotificationSendUserStatus Status { get; protected set; }

    /// <summary>实际发送时间（Sending 转为 Sent/Failed 时写入）</summary>
    public DateTime? SentAt { get; protected set; }

    /// <summary>发送成功后的通知 ID</summary>
    public string NotificationId { get; protected set; }

    /// <summary>业务错误码（仅 Failed 状态使用）</summary>
    public string ErrorCode { get; protected set; }

    /// <summary>错误消息（Failed 状态）或跳过原因（Skipped 状态）</summary>
    public string ErrorMessage { get; protected set; }

    /// <summary>
    /// Sets no fields, so an entity built this way keeps its type defaults, including Status,
    /// rather than starting at Pending.
    /// </summary>
    protected NotificationSendUser() { }

    public NotificationSendUser(
        Guid id,
        Guid? tenantId,
        Guid notificationSendId,
        Guid userId,
        string userName = null) : base(id)
    {
        TenantId = tenantId;
        NotificationSendId = notificationSendId;
        UserId = userId;
        UserName = userName;
        Status = NotificationSendUserStatus.Pending;
    }

    public void MarkAsSending()
    {
        Status = NotificationSendUserStatus.Sending;
    }

    /// <summary>
    /// Leaves ErrorCode and ErrorMessage untouched, so a record that failed earlier keeps them
    /// after being marked sent.
    /// </summary>
    public void MarkAsSent(DateTime time, string notificationId)
    {
        Status = NotificationSendUserStatus.Sent;
        SentAt = time;
        NotificationId = notificationId;
    }

    /// <summary>
    /// Omitted error codes or messages are stored as null, replacing any earlier values.
    /// </summary>
    public void MarkAsFailed(DateTime time, string errorCode = null, string errorMessage = null)
    {
        Status = NotificationSendUserStatus.Failed;
        SentAt = time;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
    }

    public void MarkAsSkipped(string reason)
    {
        Status = NotificationSendUserStatus.Skipped;
        ErrorMessage = reason; // 用 ErrorMessage 存跳过原因
    }
}
