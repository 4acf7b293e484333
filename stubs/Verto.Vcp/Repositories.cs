// Stand-in for the framework's repositories (Verto.Vcp.Domain.Repositories), over an in-memory
// store that lives as long as the application.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Domain.Entities;
using Verto.Vcp.Uow;

namespace Verto.Vcp.Domain.Repositories;

public interface IBasicRepository<TEntity, TKey> where TEntity : Entity<TKey>
{
    Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

    Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);

    Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

    Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no entity has the id.
    /// </summary>
    Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);

    Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default);
}

public interface IRepository<TEntity, TKey> : IBasicRepository<TEntity, TKey> where TEntity : Entity<TKey>
{
}

/// <summary>
/// Entities by type and id, in the order they were first saved. Inside a unit of work a save
/// reaches the store when the unit saves or completes, unless autoSave is set; with no unit it
/// reaches the store at once.
/// </summary>
public class InMemoryDataStore : ISingletonDependency
{
    private readonly Dictionary<System.Type, Dictionary<object, object>> _sets = new();

    protected IUnitOfWorkManager UnitOfWorkManager { get; }

    public InMemoryDataStore(IUnitOfWorkManager unitOfWorkManager)
    {
        UnitOfWorkManager = unitOfWorkManager;
    }

    public void Save<TEntity, TKey>(TEntity entity, bool autoSave) where TEntity : Entity<TKey>
    {
        if (!autoSave && UnitOfWorkManager.Current is UnitOfWork unitOfWork)
        {
            unitOfWork.AddChange(() => Put<TEntity, TKey>(entity));
            return;
        }

        Put<TEntity, TKey>(entity);
    }

    public List<TEntity> GetAll<TEntity>()
    {
        lock (_sets)
        {
            return _sets.TryGetValue(typeof(TEntity), out var set) ? set.Values.Cast<TEntity>().ToList() : new List<TEntity>();
        }
    }

    public TEntity Find<TEntity>(object id) where TEntity : class
    {
        lock (_sets)
        {
            return _sets.TryGetValue(typeof(TEntity), out var set) && set.TryGetValue(id, out var entity) ? (TEntity)entity : null;
        }
    }

    private void Put<TEntity, TKey>(TEntity entity) where TEntity : Entity<TKey>
    {
        lock (_sets)
        {
            if (!_sets.TryGetValue(typeof(TEntity), out var set))
            {
                _sets[typeof(TEntity)] = set = new Dictionary<object, object>();
            }

            set[entity.Id] = entity;
        }
    }
}

public abstract class InMemoryRepository<TEntity, TKey> : IRepository<TEntity, TKey> where TEntity : Entity<TKey>
{
    protected InMemoryDataStore Store { get; }

    protected InMemoryRepository(InMemoryDataStore store)
    {
        Store = store;
    }

    protected List<TEntity> GetEntities() => Store.GetAll<TEntity>();

    public Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        Store.Save<TEntity, TKey>(entity, autoSave);
        return Task.FromResult(entity);
    }

    public async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        foreach (var entity in entities)
        {
            await InsertAsync(entity, autoSave, cancellationToken).ConfigureAwait(false);
        }
    }

    public Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        return InsertAsync(entity, autoSave, cancellationToken);
    }

    public Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        return InsertManyAsync(entities, autoSave, cancellationToken);
    }

    public Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Store.Find<TEntity>(id));
    }

    public Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(GetEntities());
    }
}
