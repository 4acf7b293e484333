/*
 * Hosted service that saves the statistics cache when the host shuts down. StartAsync registers a
 * callback on the ApplicationStopping token. When that token fires, the callback blocks on
 * SyncAllActiveNotificationsAsync for at most 30 seconds, then logs success, timeout or error.
 * StopAsync only logs, so all of the saving happens in the stopping callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Verto.Vcp.DependencyInjection;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public class AppNotificationStatisticsShutdownSyncService : IHostedService, ISingletonDependency
{
    protected IHostApplicationLifetime HostApplicationLifetime { get; }
    protected AppNotificationStatisticsCache StatisticsCache { get; }
    protected ILogger<AppNotificationStatisticsShutdownSyncService> Logger { get; }

    public AppNotificationStatisticsShutdownSyncService(
        IHostApplicationLifetime hostApplicationLifetime,
        AppNotificationStatisticsCache statisticsCache,
        ILogger<AppNotificationStatisticsShutdownSyncService> logger)
    {
        HostApplicationLifetime = hostApplicationLifetime;
        StatisticsCache = statisticsCache;
        Logger = logger;
    }

    /// <summary>
    /// Registering during StartAsync means the callback exists before any stop can be signalled.
    /// The method itself does no work and completes at once.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Register shutdown handler
        HostApplicationLifetime.ApplicationStopping.Register(() =>
        {
            Logger.LogInformation("Application is shutting down. Starting cache synchronization...");
            
            try
            {
                // Synchronous call to ensure data is saved before shutdown
                if (StatisticsCache.SyncAllActiveNotificationsAsync(CancellationToken.None)
                    .Wait(TimeSpan.FromSeconds(30), CancellationToken.None))
                {
                    Logger.LogInformation("Cache synchronization completed successfully");
                }
                else
                {
                    Logger.LogWarning("Cache synchronization did not complete within 30 seconds");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error during cache synchronization on shutdown");
            }
        });

        Logger.LogInformation("AppNotificationStatisticsShutdownSyncService started");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is flushed here; the save is done by the ApplicationStopping callback.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("AppNotificationStatisticsShutdownSyncService stopped");
        return Task.CompletedTask;
    }
}
