/*
 * Abstract base for a stored subscription to a named notification, keyed by a long id and
 * optionally tied to a tenant. Derived types record who subscribed.
 */
using JetBrains.Annotations;
using System;
using Verto.Vcp.Auditing;
using Verto.Vcp.Domain.Entities;
using Verto.Vcp.MultiTenancy;

namespace EvreVex.Vcp.MessageService.Subscriptions;

public abstract class Subscribe : Entity<long>, IMultiTenant, IHasCreationTime
{
    public virtual Guid? TenantId { get; protected set; }

    public virtual DateTime CreationTime { get; set; }

    public virtual string NotificationName { get; [NotNull] protected set; }

    protected Subscribe() { }

    /// <summary>
    /// NotificationName and TenantId can only be set here or by derived types, while CreationTime
    /// stays publicly settable.
    /// </summary>
    protected Subscribe(
        [NotNull] string notificationName,
        Guid? tenantId = null
        )
    {
        NotificationName = notificationName;
        TenantId = tenantId;
    }
}
