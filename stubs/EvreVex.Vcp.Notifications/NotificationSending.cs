// Stand-in for the notifications module's sender and store (EvreVex.Vcp.Notifications): a sent
// notification is kept in memory under a new id.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Verto.Vcp.Data;
using Verto.Vcp.DependencyInjection;

namespace EvreVex.Vcp.Notifications;

public interface INotificationDefinitionManager
{
}

public class NotificationDefinitionManager : INotificationDefinitionManager, ISingletonDependency
{
}

public interface INotificationStore
{
    /// <summary>
    /// Stores the notification under a new id and returns that id.
    /// </summary>
    Task<long> InsertNotificationAsync(NotificationInfo notification);

    Task<NotificationInfo> GetNotificationOrNullAsync(Guid? tenantId, long notificationId);
}

public class InMemoryNotificationStore : INotificationStore, ISingletonDependency
{
    private readonly ConcurrentDictionary<long, NotificationInfo> _notifications = new();
    private long _lastId;

    public Task<long> InsertNotificationAsync(NotificationInfo notification)
    {
        notification.Id = Interlocked.Increment(ref _lastId);
        _notifications[notification.Id] = notification;
        return Task.FromResult(notification.Id);
    }

    public Task<NotificationInfo> GetNotificationOrNullAsync(Guid? tenantId, long notificationId)
    {
        return Task.FromResult(_notifications.TryGetValue(notificationId, out var notification) && notification.TenantId == tenantId
            ? notification
            : null);
    }
}

public interface INotificationSender
{
    /// <summary>
    /// Sends the filled template to one user and returns the id of the stored notification.
    /// </summary>
    Task<long> SendAsync(string notificationName, NotificationTemplate template, UserIdentifier user, Guid? tenantId = null, NotificationSeverity severity = NotificationSeverity.Info);
}

public class NotificationSender : INotificationSender, ITransientDependency
{
    protected INotificationStore NotificationStore { get; }
    protected ILogger<NotificationSender> Logger { get; }

    public NotificationSender(INotificationStore notificationStore, ILogger<NotificationSender> logger)
    {
        NotificationStore = notificationStore;
        Logger = logger;
    }

    public async Task<long> SendAsync(string notificationName, NotificationTemplate template, UserIdentifier user, Guid? tenantId = null, NotificationSeverity severity = NotificationSeverity.Info)
    {
        var id = await NotificationStore.InsertNotificationAsync(new NotificationInfo
        {
            TenantId = tenantId,
            Name = notificationName,
            Severity = severity,
            Data = new NotificationData { Properties = new ExtraPropertyDictionary(template.ExtraProperties) }
        }).ConfigureAwait(false);

        Logger.LogDebug("Notification {NotificationId} ({NotificationName}, template {TemplateName}) stored for user {UserId}",
            id, notificationName, template.Name, user.UserId);
        return id;
    }
}
