using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Verto.Vcp.BackgroundWorkers;
using Verto.Vcp.Threading;
using Verto.Vcp.Timing;
using Verto.Vcp.Uow;

namespace EvreVex.Vcp.MessageService.NotificationSends;

/// <summary>
/// Periodically picks up pending or stuck notification sends and dispatches them one at a time
/// inside a single unit of work.
/// </summary>
public class NotificationSendProcessorWorker : AsyncPeriodicBackgroundWorkerBase
{
    protected NotificationSendProcessorWorkerOptions Options { get; }

    public NotificationSendProcessorWorker(
        VcpAsyncTimer timer,
        IServiceScopeFactory serviceScopeFactory,
        IOptions<NotificationSendProcessorWorkerOptions> options)
        : base(timer, serviceScopeFactory)
    {
        Options = options.Value;
        // The timer period is in milliseconds, so the default of 30 seconds becomes 30000.
        Timer.Period = Options.CheckIntervalSeconds * 1000;
    }

    protected override async Task DoWorkAsync(
        PeriodicBackgroundWorkerContext workerContext)
    {
        // Checked on every tick rather than at startup, so the timer keeps running while disabled.
        if (!Options.IsEnabled)
        {
            Logger.LogDebug("NotificationSend Processor Worker is disabled");
            return;
        }

        Logger.LogDebug("NotificationSend Processor Worker checking for pending notifications...");

        var clock = workerContext.ServiceProvider.GetRequiredService<IClock>();
        var unitOfWorkManager = workerContext.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();

        // A new unit of work keeps this batch independent of any ambient transaction.
        using (var uow = unitOfWorkManager.Begin(requiresNew: true))
        {
            var notificationSendRepository = workerContext.ServiceProvider
                .GetRequiredService<INotificationSendRepository>();
            
            var notificationSendManager = workerContext.ServiceProvider
                .GetRequiredService<NotificationSendManager>();

            // Get notifications that are due to be sent or stuck in processing
            var stuckSince = clock.Now.AddMinutes(-Options.StuckProcessingTimeoutMinutes);

            // Sends last touched before stuckSince count as stuck; with the 30 minute default, a
            // send processing since 10:00 is picked up again from 10:30.
            var pendingNotifications = await notificationSendRepository
                .GetPendingNotificationsAsync(
                    stuckSince,
                    Options.MaxConcurrentNotifications);

            if (!pendingNotifications.Any())
            {
                Logger.LogDebug("No pending notifications found");
                // Returning here disposes the unit of work without completing it, which is
                // harmless because nothing was changed.
                return;
            }

            Logger.LogInformation("Found {Count} pending/stuck notification sends to process", pendingNotifications.Count);

            foreach (var notification in pendingNotifications)
            {
                // Stops between sends only; a send already in progress receives the token itself.
                if (workerContext.CancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    Logger.LogInformation(
                        "Processing NotificationSend {NotificationId} ({NotificationName})",
                        notification.Id,
                        notification.NotificationName);

                    // Only stuck sends come back Processing; set back to Pending, they are started again.
                    if (notification.Status == NotificationSendStatus.Processing)
                    {
                        notification.UpdateStatus(NotificationSendStatus.Pending);
                        await notificationSendRepository.UpdateAsync(notification);
                    }

                    await notificationSendManager.SendNotificationAsync(
                        notification.Id,
                        workerContext.CancellationToken);

                    Logger.LogInformation(
                        "Successfully processed NotificationSend {NotificationId}",
                        notification.Id);
                }
                catch (Exception ex)
                {
                    Logger.LogError(
                        ex,
                        "Error processing NotificationSend {NotificationId}",
                        notification.Id);
                }
            }

            // Changes made by every send in the batch are committed together only here, after the
            // loop. The worker's token is not passed, so a stop that broke the loop does not undo
            // the sends already made.
            await uow.CompleteAsync();
        }
    }
}

public class NotificationSendProcessorWorkerOptions
{
    public bool IsEnabled { get; set; } = true;
    
    /// <summary>
    /// Interval in seconds between checks for pending notifications (default: 30 seconds)
    /// </summary>
    public int CheckIntervalSeconds { get; set; } = 30;
    
    /// <summary>
    /// Maximum number of notifications fetched per check (default: 5)
    /// </summary>
    public int MaxConcurrentNotifications { get; set; } = 5;

    /// <summary>
    /// Time in minutes after which a NotificationSend is considered stuck in processing state (default: 30 minutes).
    /// A stuck notification will be re-detected and retried after this timeout.
    /// </summary>
    public int StuckProcessingTimeoutMinutes { get; set; } = 30;
}
