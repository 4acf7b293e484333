/*
 * Arguments for NotificationPublishJob: the tenant and id that locate the stored notification, a
 * provider type name that the job resolves with Type.GetType, and the users to deliver to.
 */
using System;
using System.Collections.Generic;
using EvreVex.Vcp.Notifications;

namespace EvreVex.Vcp.MessageService.BackgroundJobs;

/// <summary>
/// Notification publish job args class.
/// </summary>
public class NotificationPublishJobArgs
{
    public Guid? TenantId { get; set; }

    public long NotificationId { get; set; }

    public string ProviderType { get; set; }

    public List<UserIdentifier> UserIdentifiers { get; set; }

    /// <summary>
    /// Constructor.
    /// </summary>
    public NotificationPublishJobArgs()
    {
    }
            
    public NotificationPublishJobArgs(long id, string providerType, List<UserIdentifier> userIdentifiers, Guid? tenantId = null)
    {
        NotificationId = id;
        ProviderType = providerType;
        UserIdentifiers = userIdentifiers;
        TenantId = tenantId;
    }
}
