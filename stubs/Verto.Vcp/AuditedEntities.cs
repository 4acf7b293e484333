// Stand-in for the framework's audited entity base classes (Verto.Vcp.Domain.Entities.Auditing).
using System;
using Verto.Vcp.Auditing;
using Verto.Vcp.Data;

namespace Verto.Vcp.Domain.Entities.Auditing;

public abstract class CreationAuditedEntity<TKey> : Entity<TKey>, IHasCreationTime
{
    public virtual DateTime CreationTime { get; set; }

    protected CreationAuditedEntity()
    {
    }

    protected CreationAuditedEntity(TKey id) : base(id)
    {
    }
}

public abstract class FullAuditedAggregateRoot<TKey> : CreationAuditedEntity<TKey>
{
    public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();

    protected FullAuditedAggregateRoot()
    {
    }

    protected FullAuditedAggregateRoot(TKey id) : base(id)
    {
    }
}
