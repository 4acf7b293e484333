/*
 * Answers tenant configuration lookups with an empty list in an already-completed task, so callers
 * of this cache see no tenants and nothing is fetched.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.MultiTenancy;

namespace EvreVex.Vcp.MessageService.MultiTenancy
{
    [Dependency(TryRegister = true)]
    public class NullTenantConfigurationCache : ITenantConfigurationCache, ITransientDependency
    {
        public Task<List<TenantConfiguration>> GetTenantsAsync()
        {
            return Task.FromResult(new List<TenantConfiguration>());
        }
    }
}
