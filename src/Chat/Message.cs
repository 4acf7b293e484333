/*
 * Defines the abstract base for chat messages: a long-keyed, creation-audited entity with a tenant
 * id. Every property has a protected setter, so only this class and its derived types can set
 * them.
 */
using System;
using Verto.Vcp.Domain.Entities.Auditing;
using Verto.Vcp.MultiTenancy;
using EvreVex.Vcp.IM.Messages;

namespace EvreVex.Vcp.MessageService.Chat;

/// <summary>
/// A chat message: its sender, content, type and source.
/// </summary>
public abstract class Message : CreationAuditedEntity<long>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }

    public virtual Guid SendUserId { get; protected set; }

    public virtual string SendUserName { get; protected set; }

    public virtual string Content { get; protected set; }

    public virtual MessageType Type { get; protected set; }

    public virtual MessageSourceType Source { get; protected set; }

    /// <summary>
    /// Leaves every property at its default value.
    /// </summary>
    protected Message()
    {
    }

    /// <summary>
    /// Passes id to the base entity and stores each argument as given, without checking any of
    /// them.
    /// </summary>
    protected Message(
        long id,
        Guid sendUserId,
        string sendUserName,
        string content,
        MessageType type,
        MessageSourceType source,
        Guid? tenantId)
        : base(id)
    {
        SendUserId = sendUserId;
        SendUserName = sendUserName;
        Content = content;
        Type = type;
        Source = source;
        TenantId = tenantId;
    }
}
