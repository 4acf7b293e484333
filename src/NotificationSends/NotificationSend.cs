/*
 * Holds one bulk notification send to a user crowd as a tenant-scoped, audited aggregate: what to
 * send, to whom and through which providers, plus its status, timestamps and delivery counters.
 * The constructor validates the required names and starts the send as Pending. The Mark methods
 * move it to Processing, Completed or Failed, and the Increment methods add to the counters. No
 * setter checks the current status or the size of a value, so callers decide which transitions and
 * counts are valid.
 */
using System;
using System.Collections.Generic;
using Verto.Vcp;
using Verto.Vcp.Domain.Entities.Auditing;
using Verto.Vcp.MultiTenancy;
using EvreVex.Vcp.Notifications;

namespace EvreVex.Vcp.MessageService.NotificationSends;

public class NotificationSend : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }

    public string NotificationName { get; protected set; }

    public string TemplateName { get; protected set; }

    public string UserCrowdCluster { get; protected set; }

    public string UserCrowd { get; protected set; }

    public NotificationSeverity Severity { get; protected set; }

    public string Culture { get; protected set; }

    public string FromUser { get; protected set; }

    public List<string> Providers { get; protected set; }

    public NotificationSendStatus Status { get; protected set; }

    public int TotalUsers { get; protected set; }

    public int SentCount { get; protected set; }

    public int SuccessCount { get; protected set; }

    public int FailedCount { get; protected set; }

    public DateTime? SendStartedAt { get; protected set; }

    public DateTime? SendCompletedAt { get; protected set; }

    /// <summary>
    /// Parameterless constructor for materialization; it only makes sure Providers is never null.
    /// </summary>
    protected NotificationSend()
    {
        Providers = new List<string>();
    }

    public NotificationSend(
        Guid id,
        Guid? tenantId,
        string notificationName,
        string templateName,
        string userCrowdCluster,
        string userCrowd,
        NotificationSeverity severity,
        string culture,
        string fromUser,
        List<string> providers,
        Dictionary<string, object>? extraData = null)
        : base(id)
    {
        TenantId = tenantId;
        // Check.NotNullOrWhiteSpace rejects null, blank or over-long values: the name allows up to
        // 256 characters, and the crowd cluster and crowd up to 128 each. TemplateName, Culture
        // and FromUser are stored unchecked.
        NotificationName = Check.NotNullOrWhiteSpace(notificationName, nameof(notificationName), 256);
        TemplateName = templateName;
        UserCrowdCluster = Check.NotNullOrWhiteSpace(userCrowdCluster, nameof(userCrowdCluster), 128);
        UserCrowd = Check.NotNullOrWhiteSpace(userCrowd, nameof(userCrowd), 128);
        Severity = severity;
        Culture = culture;
        FromUser = fromUser;
        // A null provider list becomes an empty one, which keeps Providers non-null as the
        // protected constructor does.
        Providers = providers ?? new List<string>();
        Status = NotificationSendStatus.Pending;

        // Each extra data pair is copied into ExtraProperties, and an existing key is overwritten.
        if (extraData != null)
        {
            foreach (var kvp in extraData)
            {
                ExtraProperties[kvp.Key] = kvp.Value;
            }
        }
    }

    public void SetTotalUsers(int totalUsers)
    {
        TotalUsers = totalUsers;
    }

    public void MarkAsProcessing(DateTime time)
    {
        Status = NotificationSendStatus.Processing;
        SendStartedAt = time;
    }

    public void MarkAsCompleted(DateTime time)
    {
        Status = NotificationSendStatus.Completed;
        SendCompletedAt = time;
    }

    /// <summary>
    /// Failure also sets SendCompletedAt, so that field marks the end of the send whichever way it
    /// finished.
    /// </summary>
    public void MarkAsFailed(DateTime time)
    {
        Status = NotificationSendStatus.Failed;
        SendCompletedAt = time;
    }

    /// <summary>
    /// The counters add the given count as it is: a negative count lowers them, and nothing caps
    /// them at TotalUsers.
    /// </summary>
    public void IncrementSentCount(int count = 1)
    {
        SentCount += count;
    }

    public void IncrementSuccessCount(int count = 1)
    {
        SuccessCount += count;
    }

    public void IncrementFailedCount(int count = 1)
    {
        FailedCount += count;
    }

    public void UpdateStatus(NotificationSendStatus status)
    {
        Status = status;
    }
}
