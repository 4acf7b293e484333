/*
 * Publishes one stored notification through one provider. The provider is resolved inside a new
 * service scope from a type name in the job arguments. The job loads the notification for the
 * given tenant and id and converts its data. It applies any data mapping registered for that
 * provider name and notification name, then hands the result and the target user identifiers to
 * the provider's PublishAsync. The scope is disposed when the method returns, after publishing has
 * been awaited.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Verto.Vcp.BackgroundJobs;
using Verto.Vcp.DependencyInjection;
using EvreVex.Vcp.Notifications;

namespace EvreVex.Vcp.MessageService.BackgroundJobs;

public class NotificationPublishJob : AsyncBackgroundJob<NotificationPublishJobArgs>, ITransientDependency
{
    protected VcpNotificationsPublishOptions Options { get; }
    protected IServiceScopeFactory ServiceScopeFactory { get; }

    public NotificationPublishJob(
        IOptions<VcpNotificationsPublishOptions> options,
        IServiceScopeFactory serviceScopeFactory)
    {
        Options = options.Value;
        ServiceScopeFactory = serviceScopeFactory;
    }

    public async override Task ExecuteAsync(NotificationPublishJobArgs args)
    {
        Type providerType = Type.GetType(args.ProviderType);
        using IServiceScope scope = ServiceScopeFactory.CreateScope();
        object provider = scope.ServiceProvider.GetRequiredService(providerType);

        // If the resolved service does not implement INotificationPublishProvider, the job ends
        // without publishing anything.
        if (provider is INotificationPublishProvider notificationPublishProvider)
        {
            NotificationInfo notification = await scope.ServiceProvider
                .GetRequiredService<INotificationStore>()
                .GetNotificationOrNullAsync(args.TenantId, args.NotificationId).ConfigureAwait(false);

            // A notification that is no longer in the store ends the job without an error.
            if (notification == null)
            {
                return;
            }

            //Serialize data (it was deserialized when all providers were executed)
            notification.Data = NotificationDataConverter.Convert(notification.Data);

            //Data mapping
            var mapItem = Options.NotificationDataMappings.GetMapItemOrDefault(notificationPublishProvider.Name, notification.Name);
            if (mapItem != null)
            {
                notification.Data = mapItem.MappingFunc.Invoke(notification.Data);
            }

            await notificationPublishProvider.PublishAsync(
                notification,
                args.UserIdentifiers).ConfigureAwait(false);
        }
    }
}
