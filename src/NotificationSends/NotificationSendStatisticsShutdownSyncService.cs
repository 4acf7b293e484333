/*
 * Hooks a one-off statistics write-back onto host shutdown. StartAsync only registers a callback
 * on ApplicationStopping, and that callback runs SyncAllActiveNotificationSendsAsync on the
 * injected cache, blocking for at most 30 seconds. StopAsync does nothing beyond logging.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Verto.Vcp.DependencyInjection;

namespace EvreVex.Vcp.MessageService.NotificationSends;

/// <summary>
/// Background service to sync NotificationSend statistics to database on application shutdown.
/// Prevents statistics loss when the application stops gracefully.
/// </summary>
public class NotificationSendStatisticsShutdownSyncService : IHostedService, ISingletonDependency
{
    protected IHostApplicationLifetime HostApplicationLifetime { get; }
    /// <summary>
    /// Resolved once when this singleton is built and kept for the life of the service.
    /// </summary>
    protected NotificationSendStatisticsCache StatisticsCache { get; }
    protected ILogger<NotificationSendStatisticsShutdownSyncService> Logger { get; }

    public NotificationSendStatisticsShutdownSyncService(
        IHostApplicationLifetime hostApplicationLifetime,
        NotificationSendStatisticsCache statisticsCache,
        ILogger<NotificationSendStatisticsShutdownSyncService> logger)
    {
        HostApplicationLifetime = hostApplicationLifetime;
        StatisticsCache = statisticsCache;
        Logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The callback runs when the host signals stopping, so StartAsync can return at once
        // without waiting on any sync.
        HostApplicationLifetime.ApplicationStopping.Register(() =>
        {
            Logger.LogInformation("Application is shutting down. Starting NotificationSend cache synchronization...");

            // Wait rethrows a failure of the sync wrapped in an AggregateException; the catch logs
            // it, so shutdown goes on.
            try
            {
                // Block until sync completes or the timeout elapses
                if (StatisticsCache.SyncAllActiveNotificationSendsAsync(
                    CancellationToken.None)
                    .Wait(TimeSpan.FromSeconds(30), CancellationToken.None))
                {
                    Logger.LogInformation("NotificationSend cache synchronization completed successfully");
                }
                else
                {
                    // On timeout Wait returns false, but the sync task is not cancelled because it
                    // got CancellationToken.None, so it may still be running while shutdown
                    // continues.
                    Logger.LogWarning("NotificationSend cache synchronization did not complete within 30 seconds");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error during NotificationSend cache synchronization on shutdown");
            }
        });

        Logger.LogInformation("NotificationSendStatisticsShutdownSyncService started");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing to do here, because the write-back runs in the ApplicationStopping callback.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("NotificationSendStatisticsShutdownSyncService stopped");
        return Task.CompletedTask;
    }
}
