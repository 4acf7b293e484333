/*
 * Lists a notification send's states with explicit values 0 through 3.
 */
namespace EvreVex.Vcp.MessageService.NotificationSends;

public enum NotificationSendStatus
{
    Pending = 0,
    Processing = 1,
    Completed = 2,
    Failed = 3
}
