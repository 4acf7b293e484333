/*
 * Holds the batch sizes used when processing notification users and their events, each defaulting
 * to 100.
 */
namespace EvreVex.Vcp.MessageService.AppNotifications;

public class AppNotificationOptions
{
    public AppNotificationUserProcessingOptions UserProcessing { get; set; }
}

public class AppNotificationUserProcessingOptions
{
    public int UserBatchSize { get; set; } = 100;
    
    public int EventBatchSize { get; set; } = 100;   
}
