// Stand-in for the notifications module's publishing (EvreVex.Vcp.Notifications): per-provider data
// mappings and one provider that writes what it publishes to the log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Verto.Vcp.DependencyInjection;

namespace EvreVex.Vcp.Notifications;

public interface INotificationPublishProvider
{
    string Name { get; }

    Task PublishAsync(NotificationInfo notification, List<UserIdentifier> identifiers);
}

public class LoggingNotificationPublishProvider : INotificationPublishProvider, ITransientDependency
{
    protected ILogger<LoggingNotificationPublishProvider> Logger { get; }

    public string Name => "Logging";

    public LoggingNotificationPublishProvider(ILogger<LoggingNotificationPublishProvider> logger)
    {
        Logger = logger;
    }

    public Task PublishAsync(NotificationInfo notification, List<UserIdentifier> identifiers)
    {
        Logger.LogInformation("Published notification {NotificationId} ({NotificationName}) with data {Data} to {Users}",
            notification.Id,
            notification.Name,
            string.Join(", ", notification.Data.Properties.Select(p => $"{p.Key}={p.Value}")),
            string.Join(", ", identifiers.Select(u => u.UserName)));
        return Task.CompletedTask;
    }
}

public class VcpNotificationsPublishOptions
{
    public NotificationDataMappingDictionary NotificationDataMappings { get; } = new();
}

public class NotificationDataMappingDictionaryItem
{
    public Func<NotificationData, NotificationData> MappingFunc { get; }

    public NotificationDataMappingDictionaryItem(Func<NotificationData, NotificationData> mappingFunc)
    {
        MappingFunc = mappingFunc;
    }
}

/// <summary>
/// Data mappings by provider name and notification name.
/// </summary>
public class NotificationDataMappingDictionary
{
    private readonly Dictionary<(string Provider, string Notification), NotificationDataMappingDictionaryItem> _items = new();

    public void Mapping(string providerName, string notificationName, Func<NotificationData, NotificationData> mappingFunc)
    {
        _items[(providerName, notificationName)] = new NotificationDataMappingDictionaryItem(mappingFunc);
    }

    public NotificationDataMappingDictionaryItem GetMapItemOrDefault(string providerName, string notificationName)
    {
        return _items.GetValueOrDefault((providerName, notificationName));
    }
}
