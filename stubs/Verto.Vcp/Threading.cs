// Stand-in for the framework's async timer (Verto.Vcp.Threading).
using System;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;

namespace Verto.Vcp.Threading;

/// <summary>
/// Calls Elapsed every Period milliseconds, first one period after Start, until stopped.
/// </summary>
public class VcpAsyncTimer : ITransientDependency
{
    private CancellationTokenSource _stopping;
    private Task _loop = Task.CompletedTask;

    public int Period { get; set; }

    public Func<VcpAsyncTimer, Task> Elapsed { get; set; } = _ => Task.CompletedTask;

    public void Start()
    {
        _stopping = new CancellationTokenSource();
        _loop = RunAsync(_stopping.Token);
    }

    public async Task StopAsync()
    {
        _stopping?.Cancel();
        await _loop.ConfigureAwait(false);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                await Task.Delay(Period, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            await Elapsed(this).ConfigureAwait(false);
        }
    }
}
