namespace EvreVex.Vcp.MessageService.AppNotifications;

/// <summary>
/// Recipient row counts of one notification: SucceededCount counts Sent rows and ProcessingCount
/// counts Sending rows.
/// </summary>
public class AppNotificationUserStatistics
{
    public int TotalCount { get; set; }

    public int SucceededCount { get; set; }

    public int FailedCount { get; set; }

    public int PendingCount { get; set; }

    public int ProcessingCount { get; set; }
}
