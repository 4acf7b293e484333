/*
 * Contract for pushing an app notification to device registration tokens. One overload sends to a
 * list and returns a list of results, the other sends to one token and returns one result. Both
 * take a title, a body and optional string key/value data.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvreVex.Vcp.Notifications.AppNotifications;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public interface IAppNotificationSender
{
    Task<List<SendMessageResult>> SendAsync(
        List<string> registrationTokens,
        string title,
        string body,
        Dictionary<string, string> data = null,
        CancellationToken cancellationToken = default
    );
    Task<SendMessageResult> SendAsync(
        string registrationToken, 
        string title, 
        string body, 
        Dictionary<string, string> data = null,
        CancellationToken cancellationToken = default
        );
}
