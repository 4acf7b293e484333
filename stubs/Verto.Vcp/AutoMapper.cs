// Stand-in for the framework's AutoMapper integration (Verto.Vcp.AutoMapper): it records the maps it
// is given; this module has no maps of its own.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Verto.Vcp.Modularity;

namespace Verto.Vcp.AutoMapper;

public class VcpAutoMapperModule : VcpModule
{
}

public class VcpAutoMapperOptions
{
    public List<(Type ContextType, bool Validate)> Maps { get; } = new();

    public void AddMaps<TModule>(bool validate = false)
    {
        Maps.Add((typeof(TModule), validate));
    }
}

public static class VcpAutoMapperServiceCollectionExtensions
{
    public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
    {
        return services.Configure<VcpAutoMapperOptions>(options => options.AddMaps<TContext>());
    }
}
