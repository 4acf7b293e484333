/*
 * Contract for seeding message data for a tenant; null is passed when no tenant is given.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Verto.Vcp.DependencyInjection;

namespace EvreVex.Vcp.MessageService;

public interface IMessageDataSeeder
{
    Task SeedAsync(
        [CanBeNull] Guid? tenantId = null
        );
}
