/*
 * Wires up the message domain. During service setup it registers AutoMapper for this assembly,
 * layers notification and IM localization under the message resource, and binds three
 * app-notification option classes from configuration. Post-configuration applies module extension
 * settings to the Message entity. At application start it adds the notification-send and
 * app-notification completion background workers, each only when its options report it enabled.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Threading.Tasks;
using Verto.Vcp;
using Verto.Vcp.AutoMapper;
using Verto.Vcp.BackgroundWorkers;
using Verto.Vcp.Caching;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Localization;
using Verto.Vcp.Modularity;
using Verto.Vcp.ObjectExtending.Modularity;
using EvreVex.Vcp.IM.Localization;
using EvreVex.Vcp.MessageService.AppNotifications;
using EvreVex.Vcp.MessageService.Chat;
using EvreVex.Vcp.MessageService.Localization;
using EvreVex.Vcp.MessageService.NotificationSends;
using EvreVex.Vcp.Notifications.Localization;

namespace EvreVex.Vcp.MessageService;

[DependsOn(
    typeof(VcpAutoMapperModule),
    typeof(VcpCachingModule),
    typeof(VcpMessageServiceAbstractionsModule),
    typeof(Verto.Vcp.IdentityDevice.IdentityDeviceDomainModule),
    typeof(VcpMessageServiceDomainSharedModule)
    )]
public class VcpMessageServiceDomainModule : VcpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        context.Services.AddAutoMapperObjectMapper<VcpMessageServiceDomainModule>();
        Configure<VcpAutoMapperOptions>(options =>
        {
            // validate: true asks for the mapping profiles found in this assembly to be validated.
            options.AddMaps<VcpMessageServiceDomainModule>(validate: true);
        });

        Configure<VcpLocalizationOptions>(options =>
        {
            // The base types let lookups on the message resource fall back to keys defined in the
            // notifications and IM resources.
            options.Resources
                .Get<MessageServiceResource>()
                .AddBaseTypes(
                    typeof(NotificationsResource),
                    typeof(VcpIMResource)
                );
        });

        // Each options class is bound to its own configuration path, and the completion worker and
        // user processing paths sit under Vcp:AppNotifications.
        Configure<AppNotificationCompletionWorkerOptions>(configuration.GetSection("Vcp:AppNotifications:Workers:Completion"));
        Configure<AppNotificationOptions>(configuration.GetSection("Vcp:AppNotifications"));
        Configure<AppNotificationUserProcessingOptions>(configuration.GetSection("Vcp:AppNotifications:UserProcessing"));
    }

    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        // The "MessageService" module name and "Message" entity name select which extension
        // configuration is applied to the Message type.
        ModuleExtensionConfigurationHelper.ApplyEntityConfigurationToEntity(
            "MessageService",
            "Message",
            typeof(Message)
        );
    }

    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        var backgroundWorkerManager = context.ServiceProvider.GetRequiredService<IBackgroundWorkerManager>();

        var notificationSendProcessorWorkerOption = context.ServiceProvider.GetRequiredService<IOptions<NotificationSendProcessorWorkerOptions>>();
        // NotificationSendProcessorWorkerOptions is not bound in this module, so IsEnabled comes
        // from wherever those options are configured. The worker is resolved only when enabled, so
        // a disabled worker is never constructed here.
        if (notificationSendProcessorWorkerOption.Value.IsEnabled)
        {
            await backgroundWorkerManager.AddAsync(
                context.ServiceProvider
                    .GetRequiredService<NotificationSendProcessorWorker>()
            );
        }

        var appNotificationCompletionWorkerOptions = context.ServiceProvider.GetRequiredService<IOptions<AppNotificationCompletionWorkerOptions>>();
        if(appNotificationCompletionWorkerOptions.Value.IsEnabled)
        {
            await backgroundWorkerManager.AddAsync(
                context.ServiceProvider
                    .GetRequiredService<AppNotificationCompletionWorker>());
        }

        // The base initialization runs after both workers have been considered.
        await base.OnApplicationInitializationAsync(context);
    }
}
