/*
 * Defines settings for a notification processor worker, and a background job that sends one
 * notification. AppNotificationSendJob opens a new DI scope and switches the current tenant to
 * args.TenantId. It then begins a unit of work and asks AppNotificationManager to send the
 * notification. The unit of work is completed only after that call returns.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Verto.Vcp.MultiTenancy;
using Verto.Vcp.Uow;
using Verto.Vcp.BackgroundJobs;
using Verto.Vcp.DistributedLocking;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public class AppNotificationProcessorWorkerOptions
{
    public bool IsEnabled { get; set; } = true;
    public int CheckIntervalSeconds { get; set; } = 5;
    public int MaxConcurrentNotifications { get; set; } = 5;
    public int StuckProcessingTimeoutMinutes { get; set; } = 30;
}

public class AppNotificationSendJobArgs
{
    public Guid? TenantId { get; set; }

    public Guid AppNotificationId { get; set; }

    // Required for serialization (System.Text.Json, etc.)
    public AppNotificationSendJobArgs() { }

    /// <summary>
    /// With no tenant given, TenantId stays null, and null is what ExecuteAsync passes to Change.
    /// </summary>
    public AppNotificationSendJobArgs(Guid appNotificationId, Guid? tenantId = null)
    {
        AppNotificationId = appNotificationId;
        TenantId = tenantId;
    }

  
}

public class AppNotificationSendJob : AsyncBackgroundJob<AppNotificationSendJobArgs>, Verto.Vcp.DependencyInjection.ITransientDependency
{
    protected IServiceScopeFactory ServiceScopeFactory { get; }
    
    public AppNotificationSendJob(IServiceScopeFactory serviceScopeFactory)
    {
        ServiceScopeFactory = serviceScopeFactory;
    }

    public override async Task ExecuteAsync(AppNotificationSendJobArgs args)
    {
        using var scope = ServiceScopeFactory.CreateScope();
        using (scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Change(args.TenantId))
        {
            var unitOfWorkManager = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
            
            // The manager is resolved from the same scope as the unit of work, so its repositories
            // take part in it.
            using (var uow = unitOfWorkManager.Begin())
            {
                var appNotificationManager = scope.ServiceProvider.GetRequiredService<AppNotificationManager>();
                
                await appNotificationManager.SendNotificationAsync(args.AppNotificationId);
                
                // Reached only if SendNotificationAsync returns normally. If it throws, the unit
                // of work is disposed without being completed.
                await uow.CompleteAsync();
            }
        }
    }
}
