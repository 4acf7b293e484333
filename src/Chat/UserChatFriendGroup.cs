/*
 * Creation-audited, tenant-scoped record linking a user to a chat friend group by numeric GroupId,
 * with that group's display name.
 */
using System;

using Verto.Vcp.Domain.Entities.Auditing;
using Verto.Vcp.MultiTenancy;

namespace EvreVex.Vcp.MessageService.Chat;

public class UserChatFriendGroup : CreationAuditedEntity<long>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    public virtual Guid UserId { get; protected set; }

    public virtual long GroupId { get; protected set; }

    /// <summary>
    /// Group Name
    /// </summary>
    public virtual string DisplayName { get; protected set; }
}
