using System;
using System.Collections.Generic;
using Verto.Vcp;
using Verto.Vcp.Domain.Entities.Auditing;
using Verto.Vcp.MultiTenancy;

namespace EvreVex.Vcp.MessageService.AppNotifications;

/// <summary>
/// 应用通知
/// </summary>
public class AppNotification : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// 租户 ID
    /// </summary>
    public Guid? TenantId { get; protected set; }

    /// <summary>
    /// 通知标题
    /// </summary>
    public string Title { get; protected set; }

    /// <summary>
    /// 通知内容
    /// </summary>
    public string Message { get; protected set; }

    /// <summary>
    /// 用户群集类型
    /// </summary>
    public string UserCrowdCluster { get; protected set; }

    /// <summary>
    /// 用户群集名称
    /// </summary>
    public string UserCrowd { get; protected set; }

    /// <summary>
    /// 发送状态
    /// </summary>
    public AppNotificationStatus Status { get; protected set; }

    /// <summary>
    /// 总接收用户数 (冗余字段，用于后台统计)
    /// </summary>
    public int TotalUsers { get; protected set; }

    /// <summary>
    /// 已发送数量
    /// </summary>
    public int SentCount { get; protected set; }

    /// <summary>
    /// 成功数量
    /// </summary>
    public int SuccessCount { get; protected set; }

    /// <summary>
    /// 失败数量
    /// </summary>
    public int FailedCount { get; protected set; }

    /// <summary>
    /// 发送开始时间
    /// </summary>

    public DateTime? SendStartedAt { get; protected set; }

    /// <summary>
    /// 发送完成时间
    /// </summary>
    public DateTime? SendCompletedAt { get; protected set; }

    /// <summary>
    /// Earliest time for the next processing pass.
    /// </summary>
    public DateTime? ProcessAfterDateTime { get; set; }

    /// <summary>
    /// When the statistics are next synced from the recipient rows, and whether that sync may
    /// complete the notification.
    /// </summary>
    public DateTime? NextSyncTime { get; protected set; }

    public bool TryMarkCompleted { get; protected set; }

    protected AppNotification()
    {

    }

    /// <summary>
    /// Starts as Pending with all counts at zero. Title may be up to 256 characters, message up to
    /// 2000, and each crowd field up to 128. A null or whitespace value throws. extraData entries
    /// are written into ExtraProperties, replacing any existing key.
    /// </summary>
    public AppNotification(
        Guid id,
        Guid? tenantId,
        string title,
        string message,
        string userCrowdCluster,
        string userCrowd,
        Dictionary<string, object> extraData = null) : base(id)
    {
        TenantId = tenantId;
        Title = Check.NotNullOrWhiteSpace(title, nameof(title), 256);
        Message = Check.NotNullOrWhiteSpace(message, nameof(message), 2000);
        UserCrowdCluster = Check.NotNullOrWhiteSpace(userCrowdCluster, nameof(userCrowdCluster), 128);
        UserCrowd = Check.NotNullOrWhiteSpace(userCrowd, nameof(userCrowd), 128);
        Status = AppNotificationStatus.Pending;

        if (extraData != null)
        {
            foreach (var item in extraData)
            {
                ExtraProperties[item.Key] = item.Value;
            }
        }
    }

    /// <summary>
    /// 设置总接收用户数
    /// </summary>
    /// <param name="totalUsers">总接收用户数</param>
    public void SetTotalUsers(int totalUsers)
    {
        // Stored as given. The completion worker overwrites it with the count of recipient rows.
        TotalUsers = totalUsers;
    }

    /// <summary>
    /// 标记为发送中
    /// </summary>
    /// <param name="time">发送开始时间</param>
    public void MarkAsProcessing(DateTime time)
    {
        Status = AppNotificationStatus.Processing;
        SendStartedAt = time;
    }

    /// <summary>
    /// Sets Processing without stamping a start time, unlike MarkAsProcessing.
    /// </summary>
    public void SetProcessing()
    {
        Status = AppNotificationStatus.Processing;
    }

    public void SetAppNotificationNextSyncTime(DateTime? nextSyncTime, bool tryMarkCompleted = false)
    {
        NextSyncTime = nextSyncTime;
        TryMarkCompleted = tryMarkCompleted;
    }

    /// <summary>
    /// Every recipient row has been handled.
    /// </summary>
    public void MarkAsSent()
    {
        Status = AppNotificationStatus.Sent;
    }

    /// <summary>
    /// 标记为已完成
    /// </summary>
    public void MarkAsCompleted(DateTime time)
    {
        Status = AppNotificationStatus.Completed;
        SendCompletedAt = time;
    }

    /// <summary>
    /// 标记为失败
    /// </summary>
    public void MarkAsFailed(DateTime time)
    {
        // Completed and Failed both record the end time in SendCompletedAt.
        Status = AppNotificationStatus.Failed;
        SendCompletedAt = time;
    }

    /// <summary>
    /// 增加已发送数量
    /// </summary>
    public void IncrementSentCount(int count = 1)
    {
        // Counts are only ever added to. To reach an absolute value, callers pass the difference,
        // e.g. 7 stored and 10 counted passes 3.
        SentCount += count;
    }

    /// <summary>
    /// 增加成功数量
    /// </summary>
    public void IncrementSuccessCount(int count = 1)
    {
        SuccessCount += count;
    }

    /// <summary>
    /// 增加失败数量
    /// </summary>
    public void IncrementFailedCount(int count = 1)
    {
        FailedCount += count;
    }

    /// <summary>
    /// Sets any status, unlike the Mark methods, which also stamp a time.
    /// </summary>
    public void UpdateStatus(AppNotificationStatus status)
    {
        Status = status;
    }
}
