/*
 * Fallback IAppNotificationSender that sends nothing. Each call logs a warning and a debug line,
 * then reports every token as sent with a new random message id. Callers therefore record success
 * while no message leaves the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Verto.Vcp.DependencyInjection;
using EvreVex.Vcp.Notifications.AppNotifications;

namespace EvreVex.Vcp.MessageService.AppNotifications;

[Dependency(TryRegister = true)]
public class NullAppNotificationSender : IAppNotificationSender, ISingletonDependency
{
    /// <summary>
    /// Defaults to NullLogger, so nothing is written unless a real logger is assigned to this
    /// settable property.
    /// </summary>
    public ILogger<NullAppNotificationSender> Logger { get; set; }

    public NullAppNotificationSender()
    {
        Logger = NullLogger<NullAppNotificationSender>.Instance;
    }
    public Task<List<SendMessageResult>> SendAsync(List<string> registrationTokens, string title, string body, Dictionary<string, string> data = null, CancellationToken cancellationToken = default)
    {
        Logger.LogWarning($"AppNotification Sending was not implemented! Using {nameof(NullAppNotificationSender)}:");
        // Only the token count is logged here, not the tokens themselves.
        Logger.LogDebug("registrationTokens : {registrationTokens}, title: {title}, body: {body}, data: {@data} ",registrationTokens.Count,title,body,data);
        // One result per input token, in input order, each with a fresh Guid as MessageId and no
        // error set.
        return Task.FromResult(registrationTokens.Select(x=>new SendMessageResult()
        {
            Token = x,
            MessageId = $"{Guid.NewGuid()}"
        }).ToList());
    }

    public Task<SendMessageResult> SendAsync(string registrationToken, string title, string body, Dictionary<string, string> data = null, CancellationToken cancellationToken = default)
    {
        Logger.LogWarning($"AppNotification Sending was not implemented! Using {nameof(NullAppNotificationSender)}:");
        Logger.LogDebug("title: {title}, body: {body}, data: {@data}, registrationToken : {registrationToken}",title,body,data,registrationToken);

        return Task.FromResult(new SendMessageResult()
        {
            Token = registrationToken,
            MessageId = $"{Guid.NewGuid()}"
        });
    }
}
