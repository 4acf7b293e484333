/*
 * Wraps the tenant configuration list as one cache entry. The parameterless constructor starts it
 * empty, while the other stores the given list reference as is, null included.
 */
using System.Collections.Generic;
using Verto.Vcp.MultiTenancy;

namespace EvreVex.Vcp.MessageService.MultiTenancy
{
    [IgnoreMultiTenancy]
    public class TenantConfigurationCacheItem
    {
        public List<TenantConfiguration> Tenants { get; set; }

        public TenantConfigurationCacheItem()
        {
            Tenants = new List<TenantConfiguration>();
        }

        public TenantConfigurationCacheItem(List<TenantConfiguration> tenants)
        {
            Tenants = tenants;
        }
    }
}
