// Stand-in for the framework's background jobs (Verto.Vcp.BackgroundJobs): each enqueued job runs
// at once in the background, in its own scope and outside the caller's unit of work.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Verto.Vcp.DependencyInjection;

namespace Verto.Vcp.BackgroundJobs;

public enum BackgroundJobPriority
{
    Low,
    Normal,
    High
}

public interface IAsyncBackgroundJob<in TArgs>
{
    Task ExecuteAsync(TArgs args);
}

public abstract class AsyncBackgroundJob<TArgs> : IAsyncBackgroundJob<TArgs>
{
    public abstract Task ExecuteAsync(TArgs args);
}

public interface IBackgroundJobManager
{
    Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal);
}

public class BackgroundJobManager : IBackgroundJobManager, ISingletonDependency
{
    private readonly ConcurrentDictionary<string, Task> _runningJobs = new();

    protected IServiceScopeFactory ServiceScopeFactory { get; }
    protected ILogger<BackgroundJobManager> Logger { get; }

    public BackgroundJobManager(IServiceScopeFactory serviceScopeFactory, ILogger<BackgroundJobManager> logger)
    {
        ServiceScopeFactory = serviceScopeFactory;
        Logger = logger;
    }

    public Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal)
    {
        var jobId = Guid.NewGuid().ToString();
        Task job;
        // The job does not inherit the caller's ambient unit of work or tenant.
        using (ExecutionContext.SuppressFlow())
        {
            job = Task.Run(() => ExecuteAsync(args));
        }

        _runningJobs[jobId] = job;
        job.ContinueWith(_ => _runningJobs.TryRemove(jobId, out var _), TaskScheduler.Default);
        return Task.FromResult(jobId);
    }

    /// <summary>
    /// Waits until no job is running, including jobs enqueued by other jobs meanwhile.
    /// </summary>
    public async Task WaitForIdleAsync()
    {
        while (!_runningJobs.IsEmpty)
        {
            await Task.WhenAll(_runningJobs.Values).ConfigureAwait(false);
            await Task.Delay(10).ConfigureAwait(false);
        }
    }

    private async Task ExecuteAsync<TArgs>(TArgs args)
    {
        try
        {
            using var scope = ServiceScopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IAsyncBackgroundJob<TArgs>>().ExecuteAsync(args).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Background job for {JobArgsType} failed", typeof(TArgs).Name);
        }
    }
}
