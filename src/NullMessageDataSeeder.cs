/*
 * Satisfies IMessageDataSeeder with a seeding step that does nothing for any tenant and completes
 * at once.
 */
using System;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;

namespace EvreVex.Vcp.MessageService;

[Dependency(TryRegister = true)]
public class NullMessageDataSeeder : IMessageDataSeeder, ISingletonDependency
{
    public Task SeedAsync(Guid? tenantId = null)
    {
        return Task.CompletedTask;
    }
}
