/*
 * Lists a send user row's delivery states with explicit values 0 through 4.
 */
namespace EvreVex.Vcp.MessageService.NotificationSends;

public enum NotificationSendUserStatus
{
    Pending = 0,
    Sending = 1,
    Sent = 2,
    Failed = 3,
    Skipped = 4
}
