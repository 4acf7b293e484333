/*
 * Background job that sends one app notification to one recipient record. The args carry the
 * notification id, the tenant and the recipient record id. Each run opens its own DI scope,
 * switches to the job's tenant, and begins a unit of work. Inside it,
 * AppNotificationManager.SendUserNotificationAsync does the send, and the unit of work is
 * completed afterwards.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Verto.Vcp.BackgroundJobs;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.MultiTenancy;
using Verto.Vcp.Uow;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public class AppNotificationUserSendJobArgs
{
    public Guid AppNotificationId { get; set; }
    public Guid? TenantId { get; set; }
    public Guid AppNotificationUserId { get; set; }

    /// <summary>
    /// Parameterless constructor lets the args be created empty and filled property by property.
    /// </summary>
    public AppNotificationUserSendJobArgs()
    {

    }

    public AppNotificationUserSendJobArgs(Guid appNotificationId, Guid? tenantId, Guid appNotificationUserId)
    {
        AppNotificationId = appNotificationId;
        TenantId = tenantId;
        AppNotificationUserId = appNotificationUserId;
    }
}

public class AppNotificationUserSendJob : AsyncBackgroundJob<AppNotificationUserSendJobArgs>, ITransientDependency
{
    protected IServiceScopeFactory ServiceScopeFactory { get; }
    public AppNotificationUserSendJob(IServiceScopeFactory serviceScopeFactory)
    {
        ServiceScopeFactory = serviceScopeFactory;
    }
    
    /// <summary>
    /// Services are resolved only after the tenant switch, so the unit of work and the manager run
    /// under args.TenantId. A null tenant id is passed through unchanged.
    /// </summary>
    public override async Task ExecuteAsync(AppNotificationUserSendJobArgs args)
    {
        using var scope = ServiceScopeFactory.CreateScope();
        using (scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Change(args.TenantId))
        {
            var uowManager = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
            using (var uow = uowManager.Begin())
            {
                await scope.ServiceProvider
                    .GetRequiredService<AppNotificationManager>()
                    .SendUserNotificationAsync(
                        args.AppNotificationId,
                        args.AppNotificationUserId
                    ).ConfigureAwait(false);
                // Only this call completes the unit of work. If the send throws, it is skipped and
                // the unit of work is disposed without completion.
                await uow.CompleteAsync().ConfigureAwait(false);
            }
        }
    }
}
