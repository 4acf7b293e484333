// Stand-in for the framework's clock (Verto.Vcp.Timing).
using System;
using Verto.Vcp.DependencyInjection;

namespace Verto.Vcp.Timing;

public interface IClock
{
    DateTime Now { get; }
}

public class Clock : IClock, ISingletonDependency
{
    public DateTime Now => DateTime.Now;
}
