// Stand-in for the framework's background workers (Verto.Vcp.BackgroundWorkers).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Threading;

namespace Verto.Vcp.BackgroundWorkers;

public interface IBackgroundWorker
{
    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}

public interface IBackgroundWorkerManager
{
    Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default);
}

/// <summary>
/// Starts each worker as it is added, and stops them all when the host stops.
/// </summary>
public class BackgroundWorkerManager : IBackgroundWorkerManager, IHostedService, ISingletonDependency
{
    private readonly List<IBackgroundWorker> _workers = new();

    protected ILogger<BackgroundWorkerManager> Logger { get; }

    public BackgroundWorkerManager(ILogger<BackgroundWorkerManager> logger)
    {
        Logger = logger;
    }

    public async Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default)
    {
        _workers.Add(worker);
        await worker.StartAsync(cancellationToken).ConfigureAwait(false);
        Logger.LogInformation("Background worker {WorkerName} added and started", worker.GetType().Name);
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var worker in _workers)
        {
            await worker.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}

public class PeriodicBackgroundWorkerContext
{
    public IServiceProvider ServiceProvider { get; }

    public CancellationToken CancellationToken { get; }

    public PeriodicBackgroundWorkerContext(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        ServiceProvider = serviceProvider;
        CancellationToken = cancellationToken;
    }
}

/// <summary>
/// Runs DoWorkAsync every Timer.Period milliseconds, each time in a new scope; a failure is logged
/// and the next tick runs as usual.
/// </summary>
public abstract class AsyncPeriodicBackgroundWorkerBase : IBackgroundWorker, ISingletonDependency
{
    private readonly CancellationTokenSource _stopping = new();

    protected VcpAsyncTimer Timer { get; }
    protected IServiceScopeFactory ServiceScopeFactory { get; }
    protected ILogger Logger { get; }

    protected AsyncPeriodicBackgroundWorkerBase(VcpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
    {
        Timer = timer;
        ServiceScopeFactory = serviceScopeFactory;
        using (var scope = serviceScopeFactory.CreateScope())
        {
            Logger = scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName);
        }

        Timer.Elapsed = OnTimerElapsedAsync;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        Timer.Start();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        _stopping.Cancel();
        await Timer.StopAsync().ConfigureAwait(false);
    }

    protected abstract Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext);

    private async Task OnTimerElapsedAsync(VcpAsyncTimer timer)
    {
        using var scope = ServiceScopeFactory.CreateScope();
        try
        {
            await DoWorkAsync(new PeriodicBackgroundWorkerContext(scope.ServiceProvider, _stopping.Token)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Background worker {WorkerName} failed", GetType().Name);
        }
    }
}
