/*
 * Holds the running send counters for one notification send, kept in a cache under the key that
 * GetCacheKey builds from the send id.
 */
using System;

namespace EvreVex.Vcp.MessageService.NotificationSends;

[Serializable]
public class NotificationSendStatisticsCacheItem
{
    public Guid NotificationSendId { get; set; }

    public Guid? TenantId { get; set; }

    public int SentCount { get; set; }

    public int SuccessCount { get; set; }

    public int FailedCount { get; set; }

    public int PendingCount { get; set; }

    public DateTime LastUpdated { get; set; }

    public DateTime? LastSyncedToDatabase { get; set; }

    public int Version { get; set; }

    public static string GetCacheKey(Guid notificationSendId)
    {
        // The prefix differs from the app notification key's, so the two kinds of counters never
        // share a key.
        return $"NotificationSendStatistics:{notificationSendId}";
    }
}
