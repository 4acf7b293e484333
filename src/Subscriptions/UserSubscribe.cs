/*
 * Records one user's subscription to a notification by user id and name. The constructor hands the
 * notification name and tenant to the base, then stores the user fields.
 */
using System;
using Verto.Vcp.Auditing;

namespace EvreVex.Vcp.MessageService.Subscriptions;

public class UserSubscribe : Subscribe, IHasCreationTime
{
    public virtual Guid UserId { get; set; }

    public virtual string UserName { get; set; }

    protected UserSubscribe() { }

    public UserSubscribe(
        string notificationName,
        Guid userId,
        string userName,
        Guid? tenantId = null
        ) : base(notificationName, tenantId)
    {
        UserId = userId;
        UserName = userName;
    }
}
