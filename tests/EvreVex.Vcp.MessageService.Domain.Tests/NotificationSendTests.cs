/*
 * Tests the notification-send flow. Creating a send stores one pending row per crowd user, and
 * SendNotificationAsync delivers to each user through INotificationSender and settles counters and
 * statuses. A sender error for one user fails only that user, while a transport error or a
 * cancellation fails the whole send. Also checks that the processor worker picks up pending and
 * stale processing sends, that the statistics cache syncs counters, and that the publish job hands
 * a stored notification to a named provider with data mappings applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Verto.Vcp.BackgroundJobs;
using EvreVex.Vcp.MessageService.BackgroundJobs;
using EvreVex.Vcp.MessageService.NotificationSends;
using EvreVex.Vcp.Notifications;
using Xunit;

namespace EvreVex.Vcp.MessageService.Domain.Tests;

public class NotificationSendTests
{
    /// <summary>
    /// Runs OnSend first, then throws Error for the user named FailingUserName and numbers the
    /// others' notifications.
    /// </summary>
    private class FailingSender : INotificationSender
    {
        private long _lastId;

        public string FailingUserName { get; set; }
        public Exception Error { get; set; }
        public Action OnSend { get; set; }

        public Task<long> SendAsync(string notificationName, NotificationTemplate template, UserIdentifier user, Guid? tenantId = null, NotificationSeverity severity = NotificationSeverity.Info)
        {
            // OnSend runs before the error check, so a test can cancel its token from inside a
            // send.
            OnSend?.Invoke();
            if (user.UserName == FailingUserName)
            {
                throw Error;
            }

            // Interlocked keeps the numbered ids distinct when sends run concurrently.
            return Task.FromResult(Interlocked.Increment(ref _lastId));
        }
    }

    private class RecordingProvider : INotificationPublishProvider
    {
        /// <summary>
        /// The name "Recording" matches the provider listed in CreateAsync and the one the publish
        /// test maps data for.
        /// </summary>
        public string Name => "Recording";
        /// <summary>
        /// Each entry keeps the user list exactly as passed, so a test can check it by reference.
        /// </summary>
        public List<(NotificationInfo Notification, List<UserIdentifier> Users)> Published { get; } = new();

        public Task PublishAsync(NotificationInfo notification, List<UserIdentifier> identifiers)
        {
            Published.Add((notification, identifiers));
            return Task.CompletedTask;
        }
    }

    private static IHost Build(int crowdSize, Action<IServiceCollection> configureServices = null, Dictionary<string, string> configuration = null)
    {
        // The crowd's users are named user0, user1 and so on, as the create test shows.
        return TestHost.Build(TestHost.Users(crowdSize), configuration, configureServices);
    }

    private static Task<NotificationSend> CreateAsync(IHost host)
    {
        return host.Services.GetRequiredService<NotificationSendManager>().CreateAndPrepareNotificationAsync(
            "Greeting", "WelcomeTemplate", TestHost.Cluster, TestHost.Crowd, NotificationSeverity.Info, "en", "admin",
            new List<string> { "Recording" }, extraData: new Dictionary<string, object> { ["Title"] = "Welcome" });
    }

    private static async Task<List<NotificationSendUser>> UsersAsync(IHost host, Guid sendId) =>
        (await host.Services.GetRequiredService<INotificationSendUserRepository>().GetListAsync()).Where(u => u.NotificationSendId == sendId).ToList();

    private static async Task<NotificationSend> GetAsync(IHost host, Guid sendId) =>
        await host.Services.GetRequiredService<INotificationSendRepository>().GetAsync(sendId);

    [Fact]
    public async Task Create_stores_a_pending_row_per_crowd_user_and_fails_an_empty_crowd()
    {
        using (var host = Build(2))
        {
            var send = await CreateAsync(host);

            Assert.Equal((NotificationSendStatus.Pending, 2), (send.Status, send.TotalUsers));
            Assert.Equal(new[] { "user0", "user1" }, (await UsersAsync(host, send.Id)).Where(u => u.Status == NotificationSendUserStatus.Pending).Select(u => u.UserName));
        }

        using (var host = Build(0))
        {
            var send = await CreateAsync(host);

            // An empty crowd fails the send at once, with a total of 0 and no rows.
            Assert.Equal((NotificationSendStatus.Failed, 0), (send.Status, send.TotalUsers));
            Assert.Empty(await UsersAsync(host, send.Id));
        }
    }

    [Fact]
    public async Task Send_completes_with_each_user_holding_a_stored_notification()
    {
        using var host = Build(2);
        var send = await CreateAsync(host);

        await host.Services.GetRequiredService<NotificationSendManager>().SendNotificationAsync(send.Id);

        send = await GetAsync(host, send.Id);
        Assert.Equal((NotificationSendStatus.Completed, 2, 2, 0), (send.Status, send.SentCount, send.SuccessCount, send.FailedCount));
        foreach (var user in await UsersAsync(host, send.Id))
        {
            Assert.Equal(NotificationSendUserStatus.Sent, user.Status);
            // Each sent row keeps the stored notification id as a string, read here with no
            // tenant.
            var notification = await host.Services.GetRequiredService<INotificationStore>().GetNotificationOrNullAsync(null, long.Parse(user.NotificationId));
            Assert.Equal(("Greeting", "Welcome"), (notification.Name, notification.Data["title"]));
        }
    }

    [Fact]
    public async Task Send_to_more_than_one_batch_reaches_every_user()
    {
        // 501 users must all end up sent, with SentCount at 501, so no batch boundary may drop a
        // user.
        using var host = Build(501);
        var send = await CreateAsync(host);

        await host.Services.GetRequiredService<NotificationSendManager>().SendNotificationAsync(send.Id);

        Assert.Equal(NotificationSendStatus.Completed, (await GetAsync(host, send.Id)).Status);
        Assert.All(await UsersAsync(host, send.Id), u => Assert.Equal(NotificationSendUserStatus.Sent, u.Status));
        Assert.Equal(501, (await GetAsync(host, send.Id)).SentCount);
    }

    [Fact]
    public async Task A_lasting_error_fails_the_user_and_a_transient_one_fails_the_send()
    {
        var sender = new FailingSender { FailingUserName = "user1", Error = new InvalidOperationException("user blocked") };
        using var host = Build(2, services => services.AddSingleton<INotificationSender>(sender));
        var manager = host.Services.GetRequiredService<NotificationSendManager>();

        var send = await CreateAsync(host);
        await manager.SendNotificationAsync(send.Id);

        send = await GetAsync(host, send.Id);
        // An InvalidOperationException for user1 fails only that user. The send completes with 2
        // sent, 1 success and 1 failure.
        Assert.Equal((NotificationSendStatus.Completed, 2, 1, 1), (send.Status, send.SentCount, send.SuccessCount, send.FailedCount));
        var failed = Assert.Single(await UsersAsync(host, send.Id), u => u.Status == NotificationSendUserStatus.Failed);
        // The failed row keeps the exception type name as ErrorCode and its message as
        // ErrorMessage.
        Assert.Equal(("user1", nameof(InvalidOperationException), "user blocked"), (failed.UserName, failed.ErrorCode, failed.ErrorMessage));

        var second = await CreateAsync(host);
        // The same singleton sender now throws an HttpRequestException for user1. That error is
        // expected to escape SendNotificationAsync and leave the send Failed.
        sender.Error = new HttpRequestException("gateway down");
        await Assert.ThrowsAsync<HttpRequestException>(() => manager.SendNotificationAsync(second.Id));
        Assert.Equal(NotificationSendStatus.Failed, (await GetAsync(host, second.Id)).Status);

        var cancelled = await CreateAsync(host);
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled during the first send call rather than before the run.
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        sender.OnSend = cancellation.Cancel;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => manager.SendNotificationAsync(cancelled.Id, cancellation.Token));
        Assert.Equal(NotificationSendStatus.Failed, (await GetAsync(host, cancelled.Id)).Status);
    }

    [Fact]
    public async Task A_send_already_processing_or_completed_is_skipped()
    {
        using var host = Build(1);
        foreach (var status in new[] { NotificationSendStatus.Processing, NotificationSendStatus.Completed })
        {
            var send = await CreateAsync(host);
            // The status is set on the created instance without an explicit update. The following
            // send must leave it and the single pending row unchanged.
            send.UpdateStatus(status);

            await host.Services.GetRequiredService<NotificationSendManager>().SendNotificationAsync(send.Id);

            Assert.Equal(status, (await GetAsync(host, send.Id)).Status);
            Assert.Equal(NotificationSendUserStatus.Pending, Assert.Single(await UsersAsync(host, send.Id)).Status);
        }
    }

    [Fact]
    public async Task Processor_worker_completes_a_pending_send()
    {
        using var host = Build(2, services => services.Configure<NotificationSendProcessorWorkerOptions>(o => o.CheckIntervalSeconds = 1));
        var send = await CreateAsync(host);
        var stuck = await CreateAsync(host);
        // Marked as processing 31 minutes in the past, so the worker is expected to pick it up
        // again along with the fresh pending send.
        stuck.MarkAsProcessing(DateTime.Now.AddMinutes(-31));
        await host.StartAsync();

        foreach (var id in new[] { send.Id, stuck.Id })
        {
            await TestHost.WaitUntilAsync(async () => (await GetAsync(host, id)).Status == NotificationSendStatus.Completed);
            Assert.All(await UsersAsync(host, id), u => Assert.Equal(NotificationSendUserStatus.Sent, u.Status));
        }

        await host.StopAsync();
    }

    [Fact]
    public async Task Cached_counters_of_processing_sends_reach_the_database_on_sync_and_at_host_stop()
    {
        using var host = Build(1);
        await host.StartAsync();
        var cache = host.Services.GetRequiredService<NotificationSendStatisticsCache>();
        var processing = await CreateAsync(host);
        processing.MarkAsProcessing(DateTime.Now);
        var pending = await CreateAsync(host);

        await cache.IncrementSuccessCountAsync(processing.Id, 2);
        await cache.IncrementSuccessCountAsync(pending.Id, 2);
        // A sync of active sends writes counters only for the processing send; the pending send's
        // cached 2 stays unwritten, which gives (2, 0).
        await cache.SyncAllActiveNotificationSendsAsync();
        Assert.Equal((2, 0), (processing.SuccessCount, pending.SuccessCount));

        await cache.IncrementFailedCountAsync(processing.Id, 3);
        await host.StopAsync();
        // Stopping the host writes the processing send's later cached FailedCount of 3.
        Assert.Equal(3, processing.FailedCount);
        // Success increments do not lower the pending send's pending count, which stays at 1.
        Assert.Equal(1, await cache.GetPendingCountAsync(pending.Id));
    }

    [Fact]
    public async Task Statistics_cache_loses_no_increment_to_concurrent_increments_and_syncs()
    {
        // A slow cache widens the gaps between read and write, so concurrent increments and syncs
        // interleave. After a final sync all 30 increments must be counted.
        using var host = Build(1, services => services.AddSingleton<IDistributedCache, SlowDistributedCache>());
        var send = await CreateAsync(host);

        var increments = Task.WhenAll(Enumerable.Range(0, 30).Select(_ => host.Services.GetRequiredService<NotificationSendStatisticsCache>().IncrementSuccessCountAsync(send.Id)));
        while (!increments.IsCompleted)
        {
            await host.Services.GetRequiredService<NotificationSendStatisticsCache>().SyncToDatabaseAsync(send.Id);
        }

        await increments;
        await host.Services.GetRequiredService<NotificationSendStatisticsCache>().SyncToDatabaseAsync(send.Id);
        Assert.Equal(30, send.SuccessCount);
    }

    [Fact]
    public async Task Publish_job_delivers_mapped_data_to_the_named_provider_and_skips_a_missing_notification()
    {
        var provider = new RecordingProvider();
        using var host = Build(1, services =>
        {
            // The provider is registered under its concrete type, the same type the job arguments
            // name by assembly-qualified name.
            services.AddSingleton(provider);
            services.Configure<VcpNotificationsPublishOptions>(o => o.NotificationDataMappings.Mapping("Recording", "Greeting", data =>
            {
                // The mapping for provider "Recording" and notification "Greeting" adds "mapped",
                // which the assertion expects in the published data.
                data["mapped"] = true;
                return data;
            }));
        });
        var id = await host.Services.GetRequiredService<INotificationSender>().SendAsync(
            "Greeting", new NotificationTemplate("WelcomeTemplate") { ["title"] = "Welcome" }, new UserIdentifier(Guid.NewGuid(), "alice"));
        var jobs = host.Services.GetRequiredService<IBackgroundJobManager>();
        var users = new List<UserIdentifier> { new(Guid.NewGuid(), "alice") };

        await jobs.EnqueueAsync(new NotificationPublishJobArgs(id, typeof(RecordingProvider).AssemblyQualifiedName, users));
        // id + 1 is expected to name no stored notification, so this job should publish nothing;
        // hence the single published entry.
        await jobs.EnqueueAsync(new NotificationPublishJobArgs(id + 1, typeof(RecordingProvider).AssemblyQualifiedName, users));
        await host.Services.WaitForJobsAsync();

        var (notification, publishedUsers) = Assert.Single(provider.Published);
        Assert.Equal((id, "Welcome", true), (notification.Id, notification.Data["title"], notification.Data["mapped"]));
        // The provider must receive the very user list given to the job, not a copy.
        Assert.Same(users, publishedUsers);
    }
}
