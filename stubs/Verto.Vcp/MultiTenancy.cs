// Stand-in for the framework's multi-tenancy (Verto.Vcp.MultiTenancy).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;

namespace Verto.Vcp.MultiTenancy;

public interface IMultiTenant
{
    Guid? TenantId { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public class IgnoreMultiTenancyAttribute : Attribute
{
}

public class TenantConfiguration
{
}

public interface ITenantConfigurationCache
{
    Task<List<TenantConfiguration>> GetTenantsAsync();
}

public interface ICurrentTenant
{
    Guid? Id { get; }

    IDisposable Change(Guid? id);
}

/// <summary>
/// The current tenant of the async flow; Change switches it until the result is disposed.
/// </summary>
public class CurrentTenant : ICurrentTenant, ISingletonDependency
{
    private readonly AsyncLocal<Guid?> _currentId = new();

    public Guid? Id => _currentId.Value;

    public IDisposable Change(Guid? id)
    {
        var previousId = _currentId.Value;
        _currentId.Value = id;
        return new TenantRestorer(() => _currentId.Value = previousId);
    }

    private class TenantRestorer : IDisposable
    {
        private readonly Action _restore;

        public TenantRestorer(Action restore)
        {
            _restore = restore;
        }

        public void Dispose()
        {
            _restore();
        }
    }
}
