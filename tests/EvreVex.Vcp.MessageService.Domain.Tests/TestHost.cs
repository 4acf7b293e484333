/*
 * Test helpers that build a host running the message service domain module, with in-memory
 * configuration and one user crowd, then seed users and devices and wait for background work.
 * Users produces the crowd passed to Build, and the extension methods run against the built host's
 * services. SlowDistributedCache wraps an in-memory distributed cache and delays its async reads
 * and writes so that concurrent callers interleave.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Verto.Vcp.BackgroundJobs;
using Verto.Vcp.IdentityDevice.Devices;
using Verto.Vcp.Modularity;
using EvreVex.Vcp.Notifications;
using Xunit;

namespace EvreVex.Vcp.MessageService.Domain.Tests;

/// <summary>
/// Builds a host with the module as the example does; the crowd "Members/Everyone" holds the
/// users given.
/// </summary>
public static class TestHost
{
    public const string Cluster = "Members";
    public const string Crowd = "Everyone";

    public static IHost Build(
        List<UserCrowdUser> crowd = null,
        Dictionary<string, string> configuration = null,
        Action<IServiceCollection> configureServices = null)
    {
        // With defaults disabled, no appsettings, environment variables or default logging are
        // loaded, so only the in-memory collection below supplies configuration.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddInMemoryCollection(configuration ?? new Dictionary<string, string>());
        builder.AddApplication<VcpMessageServiceDomainModule>();
        // The users are registered under Crowds["Members"]["Everyone"], and a null crowd becomes
        // an empty one.
        builder.Services.Configure<UserCrowdOptions>(o => o.Crowds[Cluster] = new() { [Crowd] = crowd ?? new List<UserCrowdUser>() });
        // This runs after the module's registrations, so a service added here wins when a single
        // instance is resolved.
        configureServices?.Invoke(builder.Services);
        return builder.Build();
    }

    public static List<UserCrowdUser> Users(int count)
    {
        var users = new List<UserCrowdUser>();
        for (var i = 0; i < count; i++)
        {
            // Names run "user0", "user1" and so on, while the ids are new on each call.
            users.Add(new UserCrowdUser { UserId = Guid.NewGuid(), UserName = $"user{i}" });
        }

        return users;
    }

    public static async Task AddDevicesAsync(this IServiceProvider services, UserCrowdUser user, int count)
    {
        for (var i = 0; i < count; i++)
        {
            // Names follow the pattern "user0-device0".
            await services.GetRequiredService<IDeviceRepository>().InsertAsync(new Device(Guid.NewGuid(), user.UserId, $"{user.UserName}-device{i}"));
        }
    }

    public static Task WaitForJobsAsync(this IServiceProvider services)
    {
        // The cast requires the concrete BackgroundJobManager and throws if another implementation
        // is registered.
        return ((BackgroundJobManager)services.GetRequiredService<IBackgroundJobManager>()).WaitForIdleAsync();
    }

    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        var waited = Stopwatch.StartNew();
        // The condition is checked before the timeout, so one already true never fails; otherwise
        // it is polled every 100 ms for about 15 seconds.
        while (!await condition())
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(15), "The condition was not met in time");
            await Task.Delay(100);
        }
    }
}

/// <summary>
/// A distributed memory cache whose reads and writes take a moment, so that callers started
/// together overlap.
/// </summary>
public class SlowDistributedCache : IDistributedCache
{
    private readonly MemoryDistributedCache _cache = new(Options.Create(new MemoryDistributedCacheOptions()));

    public async Task<byte[]> GetAsync(string key, CancellationToken token = default)
    {
        // The short delay makes the call yield, so concurrent callers overlap; the synchronous Get
        // and Set skip it.
        await Task.Delay(1, token);
        return await _cache.GetAsync(key, token);
    }

    public byte[] Get(string key) => _cache.Get(key);

    public void Set(string key, byte[] value, DistributedCacheEntryOptions options) => _cache.Set(key, value, options);

    public async Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default)
    {
        await Task.Delay(1, token);
        await _cache.SetAsync(key, value, options, token);
    }

    public void Refresh(string key) => _cache.Refresh(key);

    public Task RefreshAsync(string key, CancellationToken token = default) => _cache.RefreshAsync(key, token);

    public void Remove(string key) => _cache.Remove(key);

    public Task RemoveAsync(string key, CancellationToken token = default) => _cache.RemoveAsync(key, token);
}
