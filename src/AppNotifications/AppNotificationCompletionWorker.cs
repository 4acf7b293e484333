/*
 * Periodically reconciles notifications that are still processing with their recipient rows. Each
 * tick takes a named distributed lock, so only one running instance does the work. It then loads
 * batches of processing notifications and recounts each one's recipient rows by status. Those
 * counts overwrite the notification's counters, and the notification is marked completed when
 * every row is Sent, Failed or Skipped. Each batch is saved in its own unit of work before the
 * next is loaded, and the lock is held across all batches.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Verto.Vcp.BackgroundWorkers;
using Verto.Vcp.DistributedLocking;
using Verto.Vcp.Threading;
using Verto.Vcp.Timing;
using Verto.Vcp.Uow;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public class AppNotificationCompletionWorker : AsyncPeriodicBackgroundWorkerBase
{
    protected AppNotificationCompletionWorkerOptions Options { get; }

    public AppNotificationCompletionWorker(
        VcpAsyncTimer timer,
        IServiceScopeFactory serviceScopeFactory,
        IOptions<AppNotificationCompletionWorkerOptions> options)
        : base(timer, serviceScopeFactory)
    {
        Options = options.Value;

        // Period is in milliseconds, so the default of 120 seconds becomes 120000.
        Timer.Period = Options.CheckIntervalSeconds * 1000;
    }

    protected async override Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
    {
        // 获取分布式锁处理器
        var distributedLockHandleObj = await workerContext.ServiceProvider
            .GetRequiredService<IVcpDistributedLock>()
            .TryAcquireAsync("VertoImAppNotificationCompletionWorker").ConfigureAwait(false);

        // 调度的时候启动了多个服务，但是只有一个服务(POD)能拿到锁并执行下去
        // 另外的服务(POD)拿不到锁，不做处理
        if (distributedLockHandleObj is null)
        {
            return;
        }
        // Disposing the handle at the end of this block releases the lock, so it stays held until
        // the loop below has finished every batch.
        await using (distributedLockHandleObj.ConfigureAwait(false))
        {
            var unitOfWorkManager = workerContext.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
            var clock = workerContext.ServiceProvider.GetRequiredService<IClock>();

            // 获取仓储
            var notificationRepository = workerContext.ServiceProvider.GetRequiredService<IAppNotificationRepository>();
            var notificationUserRepository = workerContext.ServiceProvider.GetRequiredService<IAppNotificationUserRepository>();

            while (!workerContext.CancellationToken.IsCancellationRequested)
            {
                int checkCount;
                int corruptedCount = 0;
                int finalizedCount = 0;

                // A fresh unit of work per batch commits that batch's changes before the next
                // query runs, and cancellation is only checked between batches.
                using (var uow = unitOfWorkManager.Begin())
                {
                    // 查询正在发送中的通知
                    var notifications = await notificationRepository.GetProcessingNotificationsAsync(0, Options.MaxBatchSize).ConfigureAwait(false);
                    checkCount = notifications.Count;

                    foreach (var notification in notifications)
                    {
                        // 统计该通知下的总数
                        var totalUsers = await notificationUserRepository.GetCountByAppNotificationIdAsync(notification.Id).ConfigureAwait(false);

                        // 统计该通知下的已读数(成功)
                        var readCount = await notificationUserRepository.GetCountByAppNotificationIdAsync(notification.Id, AppNotificationUserStatus.Sent).ConfigureAwait(false);

                        // 统计该通知下的未读数(已发送但未接收)
                        var unReadCount = await notificationUserRepository.GetCountByAppNotificationIdAsync(notification.Id, AppNotificationUserStatus.Failed).ConfigureAwait(false)
                            + await notificationUserRepository.GetCountByAppNotificationIdAsync(notification.Id, AppNotificationUserStatus.Skipped).ConfigureAwait(false);

                        // 更新主通知表的计数器
                        notification.IncrementSuccessCount(readCount - notification.SuccessCount);
                        // Each increment passes the difference between the fresh count and the
                        // stored value, so the counter ends equal to the count: SentCount 40 with
                        // 100 rows gives IncrementSentCount(60) and SentCount 100.
                        notification.IncrementSentCount(totalUsers - notification.SentCount);
                        notification.SetTotalUsers(totalUsers);
                        notification.IncrementFailedCount(unReadCount - notification.FailedCount);// 状态只区分已读未读，没有区分失败/成功，所以此处将未读记录为失败

                        // 如果记录的发送总数与该通知下的接收用户总数一致，则已完成
                        if (totalUsers == notification.FailedCount + notification.SuccessCount)
                        {
                            // Reached when every row is Sent, Failed or Skipped, e.g. 100 rows
                            // with 90 Sent, 6 Failed and 4 Skipped gives 90 + 6 + 4 = 100.
                            notification.MarkAsCompleted(clock.Now);
                            finalizedCount++;
                        }
                        else
                        {
                            // Rows in any other status leave the sum short, e.g. 5 such rows give
                            // 95 against 100. The status is left unchanged, but the refreshed
                            // counters are still saved below.
                            corruptedCount++;
                            Logger.LogWarning("Data Corruption: Notification {0} says {1} sent, but DB has {2}.", notification.Id, totalUsers, notification.FailedCount + notification.SuccessCount);
                        }

                        await notificationRepository.UpdateAsync(notification).ConfigureAwait(false);
                    }
                    await uow.SaveChangesAsync().ConfigureAwait(false);
                }

                Logger.LogInformation("Finished check {0} notifications at {1}, corrupted {2}, finalized {3}.", checkCount, clock.Now, corruptedCount, finalizedCount);

                // A batch smaller than MaxBatchSize ends the loop; a full batch triggers another
                // query.
                if (checkCount < Options.MaxBatchSize)
                {
                    // 一切处理完继续执行后续的清理
                    break;
                }
            }
        }
    }
}
