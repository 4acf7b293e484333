// Stand-in for the framework's domain service base class (Verto.Vcp.Domain.Services).
using Microsoft.Extensions.Logging;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Guids;
using Verto.Vcp.Timing;

namespace Verto.Vcp.Domain.Services;

/// <summary>
/// LazyServiceProvider is set when the class is created by convention; the other members come
/// from it.
/// </summary>
public abstract class DomainService
{
    private ILogger _logger;

    public VcpLazyServiceProvider LazyServiceProvider { get; set; }

    protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();

    protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();

    protected ILogger Logger => _logger ??= LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName);
}
