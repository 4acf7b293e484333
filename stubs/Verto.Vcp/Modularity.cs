// Stand-in for the framework's modularity (Verto.Vcp.Modularity): modules, their dependencies and a
// small application bootstrap on the Generic Host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Verto.Vcp.DependencyInjection;

namespace Verto.Vcp.Modularity;

[AttributeUsage(AttributeTargets.Class)]
public class DependsOnAttribute : Attribute
{
    public Type[] DependedTypes { get; }

    public DependsOnAttribute(params Type[] dependedTypes)
    {
        DependedTypes = dependedTypes;
    }
}

public class ServiceConfigurationContext
{
    public IServiceCollection Services { get; }

    public ServiceConfigurationContext(IServiceCollection services)
    {
        Services = services;
    }
}

public class ApplicationInitializationContext
{
    public IServiceProvider ServiceProvider { get; }

    public ApplicationInitializationContext(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }
}

public abstract class VcpModule
{
    internal ServiceConfigurationContext ServiceConfigurationContext { get; set; }

    public virtual void ConfigureServices(ServiceConfigurationContext context)
    {
    }

    public virtual void PostConfigureServices(ServiceConfigurationContext context)
    {
    }

    public virtual Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        return Task.CompletedTask;
    }

    protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
    {
        ServiceConfigurationContext.Services.Configure(configureOptions);
    }

    protected void Configure<TOptions>(IConfiguration configuration) where TOptions : class
    {
        ServiceConfigurationContext.Services.Configure<TOptions>(configuration);
    }
}

public static class VcpApplicationExtensions
{
    /// <summary>
    /// Loads the start module and, depth first, every module it depends on. Each module assembly's
    /// classes are registered by convention, then ConfigureServices and PostConfigureServices run in
    /// dependency order; OnApplicationInitializationAsync runs in that order when the host starts.
    /// </summary>
    public static IHostApplicationBuilder AddApplication<TStartupModule>(this IHostApplicationBuilder builder)
        where TStartupModule : VcpModule
    {
        var services = builder.Services;
        services.AddSingleton<IConfiguration>(builder.Configuration);

        var modules = new List<VcpModule>();
        AddModule(typeof(TStartupModule), modules);
        services.AddHostedService(sp => new VcpApplicationInitializer(sp, modules));

        var context = new ServiceConfigurationContext(services);
        var registeredAssemblies = new HashSet<Assembly>();
        foreach (var module in modules)
        {
            if (registeredAssemblies.Add(module.GetType().Assembly))
            {
                ConventionalRegistrar.AddAssembly(services, module.GetType().Assembly);
            }

            module.ServiceConfigurationContext = context;
            module.ConfigureServices(context);
        }

        foreach (var module in modules)
        {
            module.PostConfigureServices(context);
        }

        return builder;
    }

    public static IConfiguration GetConfiguration(this IServiceCollection services)
    {
        return (IConfiguration)services
            .Last(d => d.ServiceType == typeof(IConfiguration) && d.ImplementationInstance != null)
            .ImplementationInstance;
    }

    private static void AddModule(Type moduleType, List<VcpModule> modules)
    {
        if (modules.Any(m => m.GetType() == moduleType))
        {
            return;
        }

        foreach (var dependsOn in moduleType.GetCustomAttributes<DependsOnAttribute>())
        {
            foreach (var dependedType in dependsOn.DependedTypes)
            {
                AddModule(dependedType, modules);
            }
        }

        modules.Add((VcpModule)Activator.CreateInstance(moduleType));
    }

    private class VcpApplicationInitializer : IHostedService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly List<VcpModule> _modules;

        public VcpApplicationInitializer(IServiceProvider serviceProvider, List<VcpModule> modules)
        {
            _serviceProvider = serviceProvider;
            _modules = modules;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            foreach (var module in _modules)
            {
                await module.OnApplicationInitializationAsync(new ApplicationInitializationContext(_serviceProvider)).ConfigureAwait(false);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
