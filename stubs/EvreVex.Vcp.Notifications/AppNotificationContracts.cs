// Stand-in for the notifications module's app notification contracts
// (EvreVex.Vcp.Notifications.AppNotifications): a push send result and the two events.
using System;

namespace EvreVex.Vcp.Notifications.AppNotifications;

public class SendMessageResult
{
    public string Token { get; set; }

    public string MessageId { get; set; }

    public bool IsSuccess => !string.IsNullOrEmpty(MessageId);

    public string ErrorMessage { get; set; }

    public string FailureReason { get; set; }

    public bool IsInvalidToken { get; set; }
}

public class AppNotificationUsersPreparedEto
{
    public Guid AppNotificationId { get; }

    public Guid? TenantId { get; }

    public int TotalUsers { get; }

    public AppNotificationUsersPreparedEto(Guid appNotificationId, Guid? tenantId, int totalUsers)
    {
        AppNotificationId = appNotificationId;
        TenantId = tenantId;
        TotalUsers = totalUsers;
    }
}

public class AppNotificationProgressEto
{
    public Guid AppNotificationId { get; }

    public Guid? TenantId { get; }

    public int SentCount { get; }

    public int SuccessCount { get; }

    public int FailedCount { get; }

    public int InvalidTokenCount { get; }

    public AppNotificationProgressEto(Guid appNotificationId, Guid? tenantId, int sentCount, int successCount, int failedCount, int invalidTokenCount)
    {
        AppNotificationId = appNotificationId;
        TenantId = tenantId;
        SentCount = sentCount;
        SuccessCount = successCount;
        FailedCount = failedCount;
        InvalidTokenCount = invalidTokenCount;
    }
}
