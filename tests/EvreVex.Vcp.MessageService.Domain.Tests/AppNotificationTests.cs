/*
 * Tests the app-notification flow on a test host. Preparing a notification writes one row per
 * device token and a skipped row for a user without one. A queued send job pushes the rows through
 * IAppNotificationSender and settles row and notification statuses. A completion worker finishes
 * notifications whose rows are all done. A statistics cache holds counters until it syncs them to
 * the notification. Many assertions read entity instances fetched or inserted earlier, so they
 * expect jobs and the cache to change those same stored objects rather than copies.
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
using EvreVex.Vcp.MessageService.AppNotifications;
using EvreVex.Vcp.Notifications;
using EvreVex.Vcp.Notifications.AppNotifications;
using Xunit;

namespace EvreVex.Vcp.MessageService.Domain.Tests;

public class AppNotificationTests
{
    /// <summary>
    /// Fails the tokens in FailedTokens, or throws Error for the whole send.
    /// </summary>
    private class FakeSender : IAppNotificationSender
    {
        public HashSet<string> FailedTokens { get; } = new();
        public Exception Error { get; set; }

        public Task<List<SendMessageResult>> SendAsync(List<string> registrationTokens, string title, string body, Dictionary<string, string> data = null, CancellationToken cancellationToken = default)
        {
            if (Error != null)
            {
                throw Error;
            }

            // A token in FailedTokens gets an invalid-token result: FailureReason "InvalidToken"
            // and ErrorMessage "unregistered", which the failing-token test reads back as the
            // row's ErrorCode and ErrorMessage. Any other token gets a MessageId of "msg-"
            // followed by the token.
            return Task.FromResult(registrationTokens.Select(t => FailedTokens.Contains(t)
                ? new SendMessageResult { Token = t, ErrorMessage = "unregistered", FailureReason = "InvalidToken", IsInvalidToken = true }
                : new SendMessageResult { Token = t, MessageId = $"msg-{t}" }).ToList());
        }

        /// <summary>
        /// Only the list overload is implemented; the single-token overload always throws
        /// NotSupportedException.
        /// </summary>
        public Task<SendMessageResult> SendAsync(string registrationToken, string title, string body, Dictionary<string, string> data = null, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Builds a host over three users and gives user 0 two devices and user 1 one, leaving user 2
    /// with none. A prepared notification therefore has 3 tokens and 1 tokenless user, which is
    /// where the tests' counts of 3 pending, 1 skipped and 4 in total come from.
    /// </summary>
    private static async Task<(IHost Host, Guid NotificationId)> PrepareAsync(FakeSender sender = null, Dictionary<string, string> configuration = null)
    {
        var crowd = TestHost.Users(3);
        var host = TestHost.Build(crowd, configuration, services =>
        {
            // The test keeps its own reference to the registered singleton, so it can set
            // FailedTokens or Error after the host is built and before the send runs.
            if (sender != null)
            {
                services.AddSingleton<IAppNotificationSender>(sender);
            }
        });
        await host.Services.AddDevicesAsync(crowd[0], 2);
        await host.Services.AddDevicesAsync(crowd[1], 1);

        var notification = await host.Services.GetRequiredService<AppNotificationManager>()
            .CreateAndPrepareNotificationAsync("Title", "Message", TestHost.Cluster, TestHost.Crowd);
        // Waits for queued background jobs, so work queued during preparation has run before the
        // caller reads rows or statistics.
        await host.Services.WaitForJobsAsync();
        return (host, notification.Id);
    }

    private static async Task<AppNotification> GetAsync(IHost host, Guid id) =>
        await host.Services.GetRequiredService<IAppNotificationRepository>().GetAsync(id);

    private static async Task<List<AppNotificationUser>> RowsAsync(IHost host, Guid id) =>
        await host.Services.GetRequiredService<IAppNotificationUserRepository>().GetListByAppNotificationIdAsync(id);

    private static async Task SendAsync(IHost host, Guid id)
    {
        // Sends through the background job path rather than by calling the manager directly, then
        // waits for the job to finish.
        await host.Services.GetRequiredService<IBackgroundJobManager>().EnqueueAsync(new AppNotificationSendJobArgs(id));
        await host.Services.WaitForJobsAsync();
    }

    /// <summary>
    /// Inserts a notification already marked as processing, with one row per given status; each row
    /// gets a fresh user id and the token "token". A status other than Sent, Failed or Skipped
    /// leaves the row as constructed, and the tests count such a row as pending.
    /// </summary>
    private static async Task<AppNotification> InsertProcessingAsync(IHost host, params AppNotificationUserStatus[] rowStatuses)
    {
        var notification = new AppNotification(Guid.NewGuid(), null, "Title", "Message", TestHost.Cluster, TestHost.Crowd);
        notification.MarkAsProcessing(DateTime.Now);
        await host.Services.GetRequiredService<IAppNotificationRepository>().InsertAsync(notification);
        foreach (var status in rowStatuses)
        {
            var row = new AppNotificationUser(Guid.NewGuid(), null, notification.Id, Guid.NewGuid(), "user", "token");
            if (status == AppNotificationUserStatus.Sent)
            {
                row.MarkAsSent("msg", DateTime.Now, "token");
            }
            else if (status == AppNotificationUserStatus.Failed)
            {
                row.MarkAsFailed(DateTime.Now, "SendError", "failed", "token");
            }
            else if (status == AppNotificationUserStatus.Skipped)
            {
                row.MarkAsSkipped("NoToken");
            }

            await host.Services.GetRequiredService<IAppNotificationUserRepository>().InsertAsync(row);
        }

        return notification;
    }

    [Fact]
    public async Task Prepare_writes_a_row_per_token_and_a_skipped_row_for_a_user_without_one()
    {
        var (host, id) = await PrepareAsync();
        using (host)
        {
            var rows = await RowsAsync(host, id);
            // Three rows are pending, one per token: user 0's two tokens and user 1's one.
            Assert.Equal(3, rows.Count(r => r.Status == AppNotificationUserStatus.Pending));
            Assert.Single(rows, r => r.Status == AppNotificationUserStatus.Skipped && r.DeviceToken == null);
            // TotalUsers counts rows, not users: 3 token rows plus 1 skipped row gives 4, although
            // the crowd has only 3 users.
            Assert.Equal(4, (await GetAsync(host, id)).TotalUsers);
            Assert.Equal(3, await host.Services.GetRequiredService<AppNotificationStatisticsCache>().GetPendingCountAsync(id));
        }
    }

    [Fact]
    public async Task Tokens_of_more_than_a_thousand_users_come_back_whole()
    {
        // 1001 is one past a thousand, so the last user's id lies beyond the first thousand ids
        // passed to the store.
        var crowd = TestHost.Users(1001);
        using var host = TestHost.Build(crowd);
        foreach (var user in crowd)
        {
            await host.Services.AddDevicesAsync(user, 1);
        }

        var tokens = await host.Services.GetRequiredService<IUserDeviceTokenStore>().GetBindRegistrationTokensByUserAsync(crowd.Select(u => u.UserId));

        Assert.Equal(1001, tokens.Count);
        // The expected token is the user name followed by "-device" and the device index, which is
        // how AddDevicesAsync is expected to name tokens.
        Assert.Equal($"{crowd[1000].UserName}-device0", Assert.Single(tokens[crowd[1000].UserId]));
    }

    [Fact]
    public async Task An_empty_title_is_refused()
    {
        using var host = TestHost.Build();
        // A title of a single space must be refused, so a whitespace-only title counts as empty.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Services.GetRequiredService<AppNotificationManager>()
            .CreateAndPrepareNotificationAsync(" ", "Message", TestHost.Cluster, TestHost.Crowd));
    }

    [Fact]
    public async Task Send_job_completes_the_notification_with_every_tokened_row_sent()
    {
        var (host, id) = await PrepareAsync();
        using (host)
        {
            await SendAsync(host, id);

            var notification = await GetAsync(host, id);
            Assert.Equal(AppNotificationStatus.Completed, notification.Status);
            // The skipped row is not counted: SentCount, SuccessCount and FailedCount cover only
            // the 3 token rows.
            Assert.Equal((3, 3, 0), (notification.SentCount, notification.SuccessCount, notification.FailedCount));
            var rows = await RowsAsync(host, id);
            Assert.All(rows.Where(r => r.DeviceToken != null), r => Assert.Equal(AppNotificationUserStatus.Sent, r.Status));
            Assert.All(rows.Where(r => r.DeviceToken != null), r => Assert.NotNull(r.AppMessageId));
        }
    }

    [Fact]
    public async Task A_failed_token_fails_its_row_and_a_throwing_sender_leaves_no_row_pending()
    {
        var sender = new FakeSender();
        var (host, id) = await PrepareAsync(sender);
        using (host)
        {
            // The token is added to FailedTokens after preparation but before the send, because
            // the sender is consulted only while sending.
            var failedToken = (await RowsAsync(host, id)).First(r => r.DeviceToken != null).DeviceToken;
            sender.FailedTokens.Add(failedToken);
            await SendAsync(host, id);

            var failed = Assert.Single(await RowsAsync(host, id), r => r.Status == AppNotificationUserStatus.Failed);
            Assert.Equal((failedToken, "InvalidToken", "unregistered"), (failed.DeviceToken, failed.ErrorCode, failed.ErrorMessage));
            var notification = await GetAsync(host, id);
            // A failed token still counts as sent: of 3 tokens, 3 are sent, 2 succeed and 1 fails.
            Assert.Equal((3, 2, 1), (notification.SentCount, notification.SuccessCount, notification.FailedCount));
        }

        sender = new FakeSender { Error = new HttpRequestException("push service unreachable") };
        (host, id) = await PrepareAsync(sender);
        using (host)
        {
            // Here the sender throws for the whole batch. The notification is still expected to
            // complete, with every token row failed under "TransientError" and none left pending.
            await SendAsync(host, id);

            Assert.Equal(AppNotificationStatus.Completed, (await GetAsync(host, id)).Status);
            var rows = (await RowsAsync(host, id)).Where(r => r.DeviceToken != null).ToList();
            Assert.Equal(3, rows.Count);
            Assert.All(rows, r => Assert.Equal((AppNotificationUserStatus.Failed, "TransientError"), (r.Status, r.ErrorCode)));
        }
    }

    [Fact]
    public async Task A_notification_already_sent_is_left_as_it_is()
    {
        var (host, id) = await PrepareAsync();
        using (host)
        {
            (await GetAsync(host, id)).UpdateStatus(AppNotificationStatus.Sent);
            // The status was changed on the fetched instance without an explicit update.
            // SendNotificationAsync must then leave the notification as Sent, with its three rows
            // still pending.
            await host.Services.GetRequiredService<AppNotificationManager>().SendNotificationAsync(id);

            Assert.Equal(AppNotificationStatus.Sent, (await GetAsync(host, id)).Status);
            Assert.Equal(3, (await RowsAsync(host, id)).Count(r => r.Status == AppNotificationUserStatus.Pending));
        }
    }

    [Fact]
    public async Task Per_user_send_job_sends_the_notification()
    {
        var (host, id) = await PrepareAsync();
        using (host)
        {
            var row = (await RowsAsync(host, id)).First(r => r.Status == AppNotificationUserStatus.Pending);
            // The job names a single row by its id.
            await host.Services.GetRequiredService<IBackgroundJobManager>().EnqueueAsync(new AppNotificationUserSendJobArgs(id, null, row.Id));
            await host.Services.WaitForJobsAsync();

            Assert.Equal(AppNotificationStatus.Completed, (await GetAsync(host, id)).Status);
            // This checks the row instance fetched before the job ran, so it expects the job to
            // update that same stored object.
            Assert.Equal(AppNotificationUserStatus.Sent, row.Status);
        }
    }

    [Fact]
    public async Task Completion_worker_completes_only_notifications_whose_rows_are_all_done()
    {
        // A one-second check interval lets the completion worker run soon after the host starts.
        using var host = TestHost.Build(configuration: new Dictionary<string, string>
        {
            ["Vcp:AppNotifications:Workers:Completion:CheckIntervalSeconds"] = "1"
        });
        // Every row here is finished. The worker is expected to count all four rows as sent and
        // both the failed and the skipped row as failed, giving (4, 4, 2, 2).
        var done = await InsertProcessingAsync(host, AppNotificationUserStatus.Sent, AppNotificationUserStatus.Sent, AppNotificationUserStatus.Failed, AppNotificationUserStatus.Skipped);
        var open = await InsertProcessingAsync(host, AppNotificationUserStatus.Sent, AppNotificationUserStatus.Pending);
        await host.StartAsync();

        await TestHost.WaitUntilAsync(async () => (await GetAsync(host, done.Id)).Status == AppNotificationStatus.Completed);
        // The open notification keeps a pending row, so it never completes. Waiting for its
        // SuccessCount to reach 1 shows that the worker has visited it before the test asserts
        // that it is still processing.
        await TestHost.WaitUntilAsync(async () => (await GetAsync(host, open.Id)).SuccessCount == 1);
        // The host is stopped before the asserts, so the worker cannot change the notifications
        // while they are checked.
        await host.StopAsync();

        Assert.Equal((4, 4, 2, 2), (done.TotalUsers, done.SentCount, done.SuccessCount, done.FailedCount));
        Assert.Equal(AppNotificationStatus.Processing, open.Status);
    }

    [Fact]
    public async Task Statistics_cache_syncs_increments_and_treats_a_missing_notification_by_path()
    {
        using var host = TestHost.Build();
        var cache = host.Services.GetRequiredService<AppNotificationStatisticsCache>();
        var notification = await InsertProcessingAsync(host, AppNotificationUserStatus.Pending);

        await cache.IncrementSuccessCountAsync(notification.Id, 3);
        // A success increment does not lower the pending count; the one pending row keeps it at 1.
        Assert.Equal(1, await cache.GetPendingCountAsync(notification.Id));
        await cache.IncrementSentCountAsync(notification.Id, 5);
        await cache.IncrementFailedCountAsync(notification.Id, 2);
        // Increments stay in the cache until a sync, so the stored notification still shows 0
        // here.
        Assert.Equal(0, notification.SentCount);
        await cache.SyncToDatabaseAsync(notification.Id);

        Assert.Equal((5, 3, 2), (notification.SentCount, notification.SuccessCount, notification.FailedCount));
        await cache.ClearCacheAsync(notification.Id);
        // After a clear, the entry is rebuilt from the stored notification, which now holds the
        // synced SentCount of 5.
        Assert.Equal(5, (await cache.GetStatisticsAsync(notification.Id)).SentCount);
        await cache.ClearCacheAsync(notification.Id);
        await cache.IncrementSentCountAsync(notification.Id);
        Assert.Equal(1, await cache.GetPendingCountAsync(notification.Id));

        var missingId = Guid.NewGuid();
        // A missing notification is handled differently by path: an increment throws
        // InvalidOperationException, while a statistics read gives null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cache.IncrementSuccessCountAsync(missingId));
        Assert.Null(await cache.GetStatisticsAsync(missingId));
    }

    [Fact]
    public async Task Statistics_cache_loses_no_increment_to_concurrent_increments_and_syncs()
    {
        // SlowDistributedCache is registered in place of the default cache, to widen the gaps
        // between the cache reads and writes of concurrent increments and syncs.
        using var host = TestHost.Build(configureServices: services => services.AddSingleton<IDistributedCache, SlowDistributedCache>());
        var notification = await InsertProcessingAsync(host);

        // Thirty increments run at once while the loop below keeps syncing. After a final sync the
        // count must be exactly 30, so no increment may be lost or counted twice across the
        // interleavings.
        var increments = Task.WhenAll(Enumerable.Range(0, 30).Select(_ => host.Services.GetRequiredService<AppNotificationStatisticsCache>().IncrementSuccessCountAsync(notification.Id)));
        while (!increments.IsCompleted)
        {
            await host.Services.GetRequiredService<AppNotificationStatisticsCache>().SyncToDatabaseAsync(notification.Id);
        }

        await increments;
        await host.Services.GetRequiredService<AppNotificationStatisticsCache>().SyncToDatabaseAsync(notification.Id);
        Assert.Equal(30, notification.SuccessCount);
    }

    [Fact]
    public async Task Refresh_marks_sent_without_active_rows_and_keeps_processing_with_some()
    {
        using var host = TestHost.Build();
        var cache = host.Services.GetRequiredService<AppNotificationStatisticsCache>();
        var done = await InsertProcessingAsync(host, AppNotificationUserStatus.Sent, AppNotificationUserStatus.Failed);
        var open = await InsertProcessingAsync(host, AppNotificationUserStatus.Sent, AppNotificationUserStatus.Pending);

        await cache.RefreshStatisticsFromUsersAsync(done.Id);
        await cache.RefreshStatisticsFromUsersAsync(open.Id);

        // With no active row, a refresh marks the notification Sent rather than Completed. It
        // counts Sent and Failed rows as sent (2, 1, 1) and clears NextSyncTime.
        Assert.Equal((AppNotificationStatus.Sent, 2, 1, 1, (DateTime?)null), (done.Status, done.SentCount, done.SuccessCount, done.FailedCount, done.NextSyncTime));
        Assert.Equal(AppNotificationStatus.Processing, open.Status);
        // With a pending row left, the notification stays processing but gets a
        // ProcessAfterDateTime and the TryMarkCompleted flag.
        Assert.NotNull(open.ProcessAfterDateTime);
        Assert.True(open.TryMarkCompleted);
        Assert.Equal(1, (await cache.GetStatisticsAsync(open.Id)).PendingCount);
    }

    [Fact]
    public async Task Host_stop_writes_cached_counters_of_processing_notifications()
    {
        using var host = TestHost.Build();
        // The host is started first so that stopping it runs the shutdown sync services.
        await host.StartAsync();
        var notification = await InsertProcessingAsync(host);
        await host.Services.GetRequiredService<AppNotificationStatisticsCache>().IncrementSentCountAsync(notification.Id, 4);

        await host.StopAsync();

        // Stopping the host is expected to write the cached SentCount of 4 into the processing
        // notification without any explicit sync.
        Assert.Equal(4, notification.SentCount);
    }
}
