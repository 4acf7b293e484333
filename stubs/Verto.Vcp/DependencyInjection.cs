// Stand-in for the framework's dependency injection conventions (Verto.Vcp.DependencyInjection).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Verto.Vcp.Domain.Services;

namespace Verto.Vcp.DependencyInjection;

public interface ITransientDependency
{
}

public interface ISingletonDependency
{
}

/// <summary>
/// With TryRegister, a service is registered only if it has no registration yet.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DependencyAttribute : Attribute
{
    public bool TryRegister { get; set; }
}

/// <summary>
/// Resolves each service once, on first use.
/// </summary>
public class VcpLazyServiceProvider
{
    private readonly ConcurrentDictionary<Type, object> _services = new();

    protected IServiceProvider ServiceProvider { get; }

    public VcpLazyServiceProvider(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }

    public T LazyGetRequiredService<T>()
    {
        return (T)_services.GetOrAdd(typeof(T), type => ServiceProvider.GetRequiredService(type));
    }
}

public static class ConventionalRegistrar
{
    private static readonly Type[] IgnoredInterfaces =
    {
        typeof(ITransientDependency), typeof(ISingletonDependency), typeof(IDisposable), typeof(IAsyncDisposable)
    };

    /// <summary>
    /// Registers each class marked ITransientDependency or ISingletonDependency as itself and as
    /// each of its interfaces, all resolving to the one registration of the class.
    /// </summary>
    public static void AddAssembly(IServiceCollection services, Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
        {
            ServiceLifetime lifetime;
            if (typeof(ISingletonDependency).IsAssignableFrom(type))
            {
                lifetime = ServiceLifetime.Singleton;
            }
            else if (typeof(ITransientDependency).IsAssignableFrom(type))
            {
                lifetime = ServiceLifetime.Transient;
            }
            else
            {
                continue;
            }

            var tryRegister = type.GetCustomAttribute<DependencyAttribute>()?.TryRegister == true;
            foreach (var serviceType in type.GetInterfaces().Except(IgnoredInterfaces).Prepend(type))
            {
                if (tryRegister && services.Any(d => d.ServiceType == serviceType))
                {
                    continue;
                }

                services.Add(serviceType == type
                    ? ServiceDescriptor.Describe(type, sp => Create(sp, type), lifetime)
                    : ServiceDescriptor.Describe(serviceType, sp => sp.GetRequiredService(type), lifetime));
            }
        }
    }

    private static object Create(IServiceProvider serviceProvider, Type type)
    {
        var instance = ActivatorUtilities.CreateInstance(serviceProvider, type);
        if (instance is DomainService domainService)
        {
            domainService.LazyServiceProvider = new VcpLazyServiceProvider(serviceProvider);
        }

        return instance;
    }
}
