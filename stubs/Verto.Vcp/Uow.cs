// Stand-in for the framework's unit of work (Verto.Vcp.Uow): an ambient unit per async flow.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;

namespace Verto.Vcp.Uow;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public class UnitOfWorkAttribute : Attribute
{
}

public interface IUnitOfWork : IDisposable
{
    void OnCompleted(Func<Task> handler);

    Task SaveChangesAsync(CancellationToken cancellationToken = default);

    Task CompleteAsync(CancellationToken cancellationToken = default);
}

public interface IUnitOfWorkManager
{
    IUnitOfWork Current { get; }

    IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
}

public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
{
    private readonly AsyncLocal<UnitOfWork> _current = new();

    public IUnitOfWork Current => _current.Value;

    /// <summary>
    /// Without requiresNew, a Begin inside another unit joins it: completing or disposing the
    /// joined handle leaves the outer unit to finish the work.
    /// </summary>
    public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false)
    {
        var outer = _current.Value;
        if (!requiresNew && outer != null)
        {
            return new JoinedUnitOfWork(outer);
        }

        var unitOfWork = new UnitOfWork(() => _current.Value = outer);
        _current.Value = unitOfWork;
        return unitOfWork;
    }

    private class JoinedUnitOfWork : IUnitOfWork
    {
        private readonly UnitOfWork _outer;

        public JoinedUnitOfWork(UnitOfWork outer)
        {
            _outer = outer;
        }

        public void OnCompleted(Func<Task> handler) => _outer.OnCompleted(handler);

        public Task SaveChangesAsync(CancellationToken cancellationToken = default) => _outer.SaveChangesAsync(cancellationToken);

        public Task CompleteAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public void Dispose()
        {
        }
    }
}

/// <summary>
/// Holds the changes that reach the store when the unit saves or completes; completing then runs
/// the OnCompleted handlers. A unit disposed without completing drops its unsaved changes.
/// </summary>
public class UnitOfWork : IUnitOfWork
{
    private readonly List<Action> _changes = new();
    private readonly List<Func<Task>> _completedHandlers = new();
    private readonly Action _end;

    public UnitOfWork(Action end)
    {
        _end = end;
    }

    public void AddChange(Action change)
    {
        lock (_changes)
        {
            _changes.Add(change);
        }
    }

    public void OnCompleted(Func<Task> handler)
    {
        _completedHandlers.Add(handler);
    }

    public Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        lock (_changes)
        {
            _changes.ForEach(change => change());
            _changes.Clear();
        }

        return Task.CompletedTask;
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        await SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var handler in _completedHandlers)
        {
            await handler().ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        _end();
    }
}
