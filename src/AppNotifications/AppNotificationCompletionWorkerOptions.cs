/*
 * Settings for the completion worker: an enable flag, its polling interval in seconds and its
 * batch size.
 */
namespace EvreVex.Vcp.MessageService.AppNotifications;

public class AppNotificationCompletionWorkerOptions
{
    public bool IsEnabled { get; set; } = true;
    public int CheckIntervalSeconds { get; set; } = 120;
    public int MaxBatchSize { get; set; } = 50; // 每次处理50个通知
}
