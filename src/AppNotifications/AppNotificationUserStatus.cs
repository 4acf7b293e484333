/*
 * Lists a recipient row's delivery states with explicit values 0 through 4.
 */
namespace EvreVex.Vcp.MessageService.AppNotifications;

public enum AppNotificationUserStatus
{
    Pending = 0,
    Sending = 1,
    Sent = 2,
    Failed = 3,
    Skipped = 4
}
