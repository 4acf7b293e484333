using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using EvreVex.Vcp.Notifications.AppNotifications;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public partial class AppNotificationManager
{
    /// <summary>
    /// Sends the notification's title, message and extra properties to each distinct non-blank
    /// token of the rows, and returns one result per token. It never throws: a token the sender
    /// gave no result for, or every token when the sender throws, gets a failed result.
    /// </summary>
    protected virtual async Task<List<SendMessageResult>> SendMessagesSafelyAsync(
        AppNotification appNotification,
        List<AppNotificationUser> users,
        CancellationToken cancellationToken = default)
    {
        var tokens = users
            .Select(u => u.DeviceToken)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct()
            .ToList();

        if (tokens.Count == 0)
        {
            return new List<SendMessageResult>();
        }

        var data = appNotification.ExtraProperties.ToDictionary(p => p.Key, p => p.Value?.ToString());
        List<SendMessageResult> results;
        string failureReason;
        string errorMessage;
        try
        {
            results = await AppNotificationSender.SendAsync(tokens, appNotification.Title, appNotification.Message, data, cancellationToken).ConfigureAwait(false);
            failureReason = "NoResult";
            errorMessage = "The sender returned no result for this token";
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Sending AppNotification {AppNotificationId} to {TokenCount} tokens failed", appNotification.Id, tokens.Count);
            results = new List<SendMessageResult>();
            failureReason = IsTransientFcmError(ex) ? "TransientError" : "SendError";
            errorMessage = ex.Message;
        }

        var resultsByToken = results
            .Where(r => !string.IsNullOrWhiteSpace(r.Token))
            .GroupBy(r => r.Token)
            .ToDictionary(g => g.Key, g => g.First());

        return tokens
            .Select(token => resultsByToken.GetValueOrDefault(token) ?? new SendMessageResult
            {
                Token = token,
                FailureReason = failureReason,
                ErrorMessage = errorMessage
            })
            .ToList();
    }
}
