/*
 * A background job that runs the user-preparation step for one notification inside that
 * notification's tenant. The args class carries the notification id, tenant id, the two crowd
 * strings and extra data. ExecuteAsync opens its own DI scope, switches the current tenant to
 * args.TenantId for the length of the call, resolves AppNotificationManager from that scope and
 * passes every argument through unchanged. Unlike the send job, no unit of work is opened here.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Verto.Vcp.BackgroundJobs;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.MultiTenancy;

namespace EvreVex.Vcp.MessageService.AppNotifications;

[Serializable]
public class AppNotificationPrepareUsersJobArgs
{
    public Guid AppNotificationId { get; set; }

    public Guid? TenantId { get; set; }

    public string UserCrowdCluster { get; set; }

    public string UserCrowd { get; set; }

    public Dictionary<string, object> ExtraData { get; set; }

    /// <summary>
    /// Starts ExtraData as an empty dictionary rather than null, so code reading it after default
    /// construction can add to it without a null check.
    /// </summary>
    public AppNotificationPrepareUsersJobArgs()
    {
        ExtraData = new Dictionary<string, object>();
    }

    public AppNotificationPrepareUsersJobArgs(Guid appNotificationId, Guid? tenantId, string userCrowdCluster, string userCrowd, Dictionary<string, object> extraData)
    {
        AppNotificationId = appNotificationId;
        TenantId = tenantId;
        UserCrowdCluster = userCrowdCluster;
        UserCrowd = userCrowd;
        // A null dictionary becomes an empty one; a non-null one is kept as the same reference,
        // not copied.
        ExtraData = extraData ?? new Dictionary<string, object>();
    }
}

public class AppNotificationPrepareUsersJob : AsyncBackgroundJob<AppNotificationPrepareUsersJobArgs>, ITransientDependency
{
    protected IServiceScopeFactory ServiceScopeFactory { get; }

    public AppNotificationPrepareUsersJob(IServiceScopeFactory serviceScopeFactory)
    {
        ServiceScopeFactory = serviceScopeFactory;
    }

    public override async Task ExecuteAsync(AppNotificationPrepareUsersJobArgs args)
    {
        // The scope is a using declaration, so it is disposed when the method ends, after the
        // tenant switch below has been undone.
        using var scope = ServiceScopeFactory.CreateScope();
        // Change returns a handle whose disposal ends the switch, so the manager call runs under
        // args.TenantId and the earlier tenant is back afterwards.
        using (scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Change(args.TenantId))
        {
            var appNotificationManager = scope.ServiceProvider.GetRequiredService<AppNotificationManager>();
            
            await appNotificationManager.PrepareUsersAsync(
                args.AppNotificationId,
                args.TenantId,
                args.UserCrowdCluster,
                args.UserCrowd,
                args.ExtraData
            );
        }
    }
}
