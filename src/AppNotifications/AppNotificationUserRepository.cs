/*
 * Answers queries on app notification recipient rows from the in-memory store. Every query starts
 * from GetRows, which filters all stored rows by notification id and, when a status is given, by
 * that status. Callers then count, sort or page that sequence. Results are computed synchronously
 * and returned as completed tasks, and the cancellation tokens are not used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Domain.Repositories;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public class AppNotificationUserRepository : InMemoryRepository<AppNotificationUser, Guid>, IAppNotificationUserRepository, ITransientDependency
{
    public AppNotificationUserRepository(InMemoryDataStore store) : base(store)
    {
    }

    public Task<List<AppNotificationUser>> GetPendingByAppNotificationIdAsync(Guid appNotificationId, int skipCount = 0, int maxResultCount = 500, CancellationToken cancellationToken = default)
    {
        // Pages Pending rows in store order; with the default page size, skipCount 500 returns the
        // 501st to 1000th pending row. Rows that stop being Pending between two calls shrink the
        // set, so later rows move forward.
        return Task.FromResult(GetRows(appNotificationId, AppNotificationUserStatus.Pending).Skip(skipCount).Take(maxResultCount).ToList());
    }

    public Task<int> GetPendingCountAsync(Guid appNotificationId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(GetRows(appNotificationId, AppNotificationUserStatus.Pending).Count());
    }

    public Task<int> GetPendingOrSendingCountAsync(Guid appNotificationId, CancellationToken cancellationToken = default)
    {
        // Counts only Pending and Sending rows; Sent, Failed and Skipped rows are left out.
        return Task.FromResult(GetRows(appNotificationId).Count(u => u.Status is AppNotificationUserStatus.Pending or AppNotificationUserStatus.Sending));
    }

    /// <summary>
    /// sorting names a property, optionally followed by "desc"; rows are in creation order without
    /// it.
    /// </summary>
    public Task<List<AppNotificationUser>> GetListByAppNotificationIdAsync(Guid appNotificationId, AppNotificationUserStatus? status = null, string sorting = null, int skipCount = 0, int maxResultCount = 100, CancellationToken cancellationToken = default)
    {
        // Rows stay in store order unless sorting is given.
        var rows = GetRows(appNotificationId, status);
        if (!string.IsNullOrWhiteSpace(sorting))
        {
            var parts = sorting.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // GetProperty is case-sensitive, so parts[0] must match a public property name
            // exactly, as "UserName desc" does. A name that matches nothing leaves property null,
            // and the ordering then throws once the rows are enumerated.
            var property = typeof(AppNotificationUser).GetProperty(parts[0]);
            // Any second word other than desc, or none, sorts ascending, and words after the
            // second are ignored.
            rows = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                ? rows.OrderByDescending(u => property.GetValue(u))
                : rows.OrderBy(u => property.GetValue(u));
        }

        // Paging applies after the sort, so skipCount counts rows in the sorted order.
        return Task.FromResult(rows.Skip(skipCount).Take(maxResultCount).ToList());
    }

    public Task<int> GetCountByAppNotificationIdAsync(Guid appNotificationId, AppNotificationUserStatus? status = null, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(GetRows(appNotificationId, status).Count());
    }

    public Task<AppNotificationUserStatistics> GetStatisticsByAppNotificationIdAsync(Guid appNotificationId, CancellationToken cancellationToken = default)
    {
        // ToList takes the rows once, so all five counts come from the same snapshot. Skipped rows
        // are counted only in TotalCount, so the other four counts can add up to less than it.
        var rows = GetRows(appNotificationId).ToList();
        return Task.FromResult(new AppNotificationUserStatistics
        {
            TotalCount = rows.Count,
            SucceededCount = rows.Count(u => u.Status == AppNotificationUserStatus.Sent),
            FailedCount = rows.Count(u => u.Status == AppNotificationUserStatus.Failed),
            PendingCount = rows.Count(u => u.Status == AppNotificationUserStatus.Pending),
            ProcessingCount = rows.Count(u => u.Status == AppNotificationUserStatus.Sending)
        });
    }

    protected IEnumerable<AppNotificationUser> GetRows(Guid appNotificationId, AppNotificationUserStatus? status = null)
    {
        // When status is null every row of the notification passes; otherwise the row's status
        // must equal it.
        return GetEntities().Where(u => u.AppNotificationId == appNotificationId && (status == null || u.Status == status));
    }
}
