// Stand-in for the framework's GUID generator (Verto.Vcp.Guids).
using System;
using Verto.Vcp.DependencyInjection;

namespace Verto.Vcp.Guids;

public interface IGuidGenerator
{
    Guid Create();
}

public class GuidGenerator : IGuidGenerator, ISingletonDependency
{
    public Guid Create()
    {
        return Guid.NewGuid();
    }
}
