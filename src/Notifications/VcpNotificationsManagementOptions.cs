/*
 * Options for notification management; the dynamic notification store is enabled unless turned
 * off.
 */
namespace EvreVex.Vcp.MessageService.Notifications;

public class VcpNotificationsManagementOptions
{
    public bool IsDynamicNotificationStoreEnabled { get; set; }

    public VcpNotificationsManagementOptions()
    {
        IsDynamicNotificationStoreEnabled = true;
    }
}
