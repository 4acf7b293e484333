// Stand-in for the framework's typed distributed cache (Verto.Vcp.Caching), over the distributed
// memory cache with System.Text.Json.
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Verto.Vcp.Modularity;

namespace Verto.Vcp.Caching;

public class VcpCachingModule : VcpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddMemoryCache();
        context.Services.AddDistributedMemoryCache();
        context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
    }
}

public interface IDistributedCache<TCacheItem> where TCacheItem : class
{
    Task<TCacheItem> GetAsync(string key, CancellationToken cancellationToken = default);

    Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options = null, CancellationToken cancellationToken = default);

    Task RemoveAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>
/// Keys are prefixed with the item type, so two item types never share an entry.
/// </summary>
public class DistributedCache<TCacheItem> : IDistributedCache<TCacheItem> where TCacheItem : class
{
    protected IDistributedCache Cache { get; }

    public DistributedCache(IDistributedCache cache)
    {
        Cache = cache;
    }

    public async Task<TCacheItem> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        var bytes = await Cache.GetAsync(NormalizeKey(key), cancellationToken).ConfigureAwait(false);
        return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
    }

    public Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options = null, CancellationToken cancellationToken = default)
    {
        return Cache.SetAsync(NormalizeKey(key), JsonSerializer.SerializeToUtf8Bytes(value), options ?? new DistributedCacheEntryOptions(), cancellationToken);
    }

    public Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        return Cache.RemoveAsync(NormalizeKey(key), cancellationToken);
    }

    private static string NormalizeKey(string key) => $"{typeof(TCacheItem).FullName}:{key}";
}
