/*
 * Holds the running send counters for one app notification, kept in a cache under the key that
 * GetCacheKey builds from the notification id.
 */
using System;

namespace EvreVex.Vcp.MessageService.AppNotifications;

[Serializable]
public class AppNotificationStatisticsCacheItem
{
    public Guid AppNotificationId { get; set; }

    public Guid? TenantId { get; set; }

    public int SentCount { get; set; }

    public int SuccessCount { get; set; }

    public int FailedCount { get; set; }

    public int PendingCount { get; set; }

    public DateTime LastUpdated { get; set; }

    public DateTime? LastSyncedToDatabase { get; set; }

    public int Version { get; set; }

    public static string GetCacheKey(Guid appNotificationId)
    {
        // A Guid's default text form differs for each Guid value, so each notification gets its
        // own key.
        return $"AppNotificationStatistics:{appNotificationId}";
    }
}
