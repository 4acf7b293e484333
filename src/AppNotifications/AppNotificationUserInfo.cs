using System;
using System.Collections.Generic;

namespace EvreVex.Vcp.MessageService.AppNotifications;

/// <summary>
/// One crowd user and the device tokens found for that user, before recipient rows are written.
/// </summary>
public class AppNotificationUserInfo
{
    public Guid UserId { get; set; }

    public string UserName { get; set; }

    public List<string> DeviceTokens { get; set; }
}
