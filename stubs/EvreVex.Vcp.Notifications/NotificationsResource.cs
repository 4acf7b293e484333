// Stand-in for the notifications module's localization resource (EvreVex.Vcp.Notifications.Localization).
namespace EvreVex.Vcp.Notifications.Localization;

public class NotificationsResource
{
}
