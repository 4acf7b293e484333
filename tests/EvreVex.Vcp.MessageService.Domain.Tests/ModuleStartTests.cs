/*
 * Starts a test host with a worker manager that only records the workers handed to it. Checks that
 * module start binds the completion worker options from configuration and adds the send processor
 * worker, then the completion worker unless it is disabled. Also checks that both statistics
 * shutdown sync services are registered as hosted services.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Verto.Vcp.BackgroundWorkers;
using EvreVex.Vcp.MessageService.AppNotifications;
using EvreVex.Vcp.MessageService.NotificationSends;
using Xunit;

namespace EvreVex.Vcp.MessageService.Domain.Tests;

public class ModuleStartTests
{
    /// <summary>
    /// AddAsync only lists the worker and never starts it, so no worker runs during these tests.
    /// </summary>
    private class RecordingWorkerManager : IBackgroundWorkerManager
    {
        public List<IBackgroundWorker> Workers { get; } = new();

        public Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default)
        {
            Workers.Add(worker);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The enabled flag is passed as a configuration string, and the interval of 7 is an arbitrary
    /// value that the options test can recognise once bound.
    /// </summary>
    private static async Task<(IHost Host, RecordingWorkerManager Workers)> StartAsync(string completionEnabled)
    {
        var workers = new RecordingWorkerManager();
        var host = TestHost.Build(
            configuration: new Dictionary<string, string>
            {
                ["Vcp:AppNotifications:Workers:Completion:IsEnabled"] = completionEnabled,
                ["Vcp:AppNotifications:Workers:Completion:CheckIntervalSeconds"] = "7"
            },
            configureServices: services => services.AddSingleton<IBackgroundWorkerManager>(workers));
        await host.StartAsync();
        return (host, workers);
    }

    [Fact]
    public async Task Start_binds_options_adds_both_workers_and_starts_the_shutdown_sync_services()
    {
        var (host, workers) = await StartAsync("true");
        using (host)
        {
            Assert.Equal(7, host.Services.GetRequiredService<IOptions<AppNotificationCompletionWorkerOptions>>().Value.CheckIntervalSeconds);
            // Assert.Equal compares the sequences in order, so the processor worker must be added
            // before the completion worker.
            Assert.Equal(
                new[] { typeof(NotificationSendProcessorWorker), typeof(AppNotificationCompletionWorker) },
                workers.Workers.Select(w => w.GetType()));

            var hostedServices = host.Services.GetServices<IHostedService>().Select(s => s.GetType()).ToList();
            Assert.Contains(typeof(AppNotificationStatisticsShutdownSyncService), hostedServices);
            Assert.Contains(typeof(NotificationSendStatisticsShutdownSyncService), hostedServices);
            await host.StopAsync();
        }
    }

    [Fact]
    public async Task A_disabled_completion_worker_is_left_out()
    {
        var (host, workers) = await StartAsync("false");
        using (host)
        {
            // With IsEnabled set to "false", only the processor worker is added.
            Assert.Equal(new[] { typeof(NotificationSendProcessorWorker) }, workers.Workers.Select(w => w.GetType()));
            await host.StopAsync();
        }
    }
}
