/*
 * Lists an app notification's states with explicit values 0 through 5.
 */
namespace EvreVex.Vcp.MessageService.AppNotifications;

public enum AppNotificationStatus
{
    Pending = 0,
    Processing = 1,
    Sending = 2,
    Sent = 3,
    Completed = 4,
    Failed = 5
}
