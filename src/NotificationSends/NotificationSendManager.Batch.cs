/*
 * Sends one batch of a notification send. It reads up to batchSize Pending user rows and builds
 * one template from the send's extra properties. It then sends each user a notification and marks
 * the row Sent with the returned id, or Failed. Rows and cached counters are written only in the
 * finally block, and only for the rows handled before any exception. A transient error therefore
 * leaves the current and remaining rows unsaved, and their stored state stays Pending.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using EvreVex.Vcp.MessageService.Notifications;
using EvreVex.Vcp.Notifications;

namespace EvreVex.Vcp.MessageService.NotificationSends;

public partial class NotificationSendManager
{
    /// <summary>
    /// Sends to up to batchSize pending users, one notification each. A user whose send fails
    /// with an error that is not transient is marked Failed; a transient error propagates. The
    /// users handled before it are still saved and counted.
    /// </summary>
    protected virtual async Task SendBatchAsync(
        NotificationSend notificationSend,
        int batchSize,
        CancellationToken cancellationToken = default)
    {
        // Seeds the cached pending count from the user rows before this batch changes any of them.
        await StatisticsCache.GetStatisticsAsync(notificationSend.Id, cancellationToken).ConfigureAwait(false);

        var users = await NotificationSendUserRepository.GetPendingListAsync(notificationSend.Id, batchSize, cancellationToken).ConfigureAwait(false);

        // All users in the batch share this one template, filled with every extra property of the
        // send.
        var template = new NotificationTemplate(notificationSend.TemplateName, notificationSend.Culture, notificationSend.FromUser);
        foreach (var property in notificationSend.ExtraProperties)
        {
            template.SetValue(property.Key, property.Value);
        }

        // handledCount counts only rows whose outcome was set. Since users are handled in list
        // order, users.Take(handledCount) is exactly those rows.
        var handledCount = 0;
        var successCount = 0;
        var failedCount = 0;
        try
        {
            foreach (var user in users)
            {
                try
                {
                    var notificationId = await NotificationSender.SendAsync(
                        notificationSend.NotificationName,
                        template,
                        new UserIdentifier(user.UserId, user.UserName),
                        notificationSend.TenantId,
                        notificationSend.Severity).ConfigureAwait(false);

                    user.MarkAsSent(Clock.Now, notificationId.ToString());
                    successCount++;
                }
                catch (Exception ex) when (!IsTransientNotificationError(ex))
                {
                    Logger.LogWarning(ex, "NotificationSend {NotificationSendId}: sending to user {UserId} failed", notificationSend.Id, user.UserId);
                    user.MarkAsFailed(Clock.Now, ex.GetType().Name, ex.Message);
                    failedCount++;
                }

                handledCount++;
            }
        }
        finally
        {
            // Example: a batch of 5 with a transient error on the 4th user. handledCount is 3, so
            // the first three rows are saved, sent rises by 3 and pending falls by 3. The
            // exception then propagates.
            if (handledCount > 0)
            {
                await NotificationSendUserRepository.UpdateManyAsync(users.Take(handledCount), cancellationToken: cancellationToken).ConfigureAwait(false);
                await StatisticsCache.IncrementSentCountAsync(notificationSend.Id, handledCount, cancellationToken).ConfigureAwait(false);
                await StatisticsCache.IncrementSuccessCountAsync(notificationSend.Id, successCount, cancellationToken).ConfigureAwait(false);
                await StatisticsCache.IncrementFailedCountAsync(notificationSend.Id, failedCount, cancellationToken).ConfigureAwait(false);
                // The pending counter falls by handledCount because each handled row has left
                // Pending, whether it was Sent or Failed.
                await StatisticsCache.DecrementPendingCountAsync(notificationSend.Id, handledCount, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
