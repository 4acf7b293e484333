// Stand-in for the framework's entity base classes (Verto.Vcp.Domain.Entities).
namespace Verto.Vcp.Domain.Entities;

public abstract class Entity<TKey>
{
    public virtual TKey Id { get; protected set; }

    protected Entity()
    {
    }

    protected Entity(TKey id)
    {
        Id = id;
    }
}
