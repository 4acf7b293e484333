// Stand-in for the identity device module's devices (Verto.Vcp.IdentityDevice.Devices): users'
// devices and their push tokens, over the in-memory store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Domain.Entities;
using Verto.Vcp.Domain.Repositories;

namespace Verto.Vcp.IdentityDevice.Devices;

public class Device : Entity<Guid>
{
    public Guid UserId { get; protected set; }

    public string ApnToken { get; protected set; }

    public bool IsActive { get; protected set; }

    public Device(Guid id, Guid userId, string apnToken, bool isActive = true) : base(id)
    {
        UserId = userId;
        ApnToken = apnToken;
        IsActive = isActive;
    }
}

public interface IDeviceRepository : IRepository<Device, Guid>
{
    Task<List<Device>> GetListActiveByUsersAsync(List<Guid> userIds, CancellationToken cancellationToken = default);
}

public class DeviceRepository : InMemoryRepository<Device, Guid>, IDeviceRepository, ITransientDependency
{
    public DeviceRepository(InMemoryDataStore store) : base(store)
    {
    }

    public Task<List<Device>> GetListActiveByUsersAsync(List<Guid> userIds, CancellationToken cancellationToken = default)
    {
        var ids = userIds.ToHashSet();
        return Task.FromResult(GetEntities().Where(d => d.IsActive && ids.Contains(d.UserId)).ToList());
    }
}
