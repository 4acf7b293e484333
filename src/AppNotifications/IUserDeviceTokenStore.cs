/*
 * Contract mapping a set of user ids to each user's registration tokens.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvreVex.Vcp.MessageService.AppNotifications;

public interface IUserDeviceTokenStore
{
    Task<Dictionary<Guid, List<string>>> GetBindRegistrationTokensByUserAsync(IEnumerable<Guid> userIds, CancellationToken cancellationToken = default);
}
