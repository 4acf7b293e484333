/*
 * Repository for per-user chat settings keyed by long, with lookups by user id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Verto.Vcp.Domain.Repositories;

namespace EvreVex.Vcp.MessageService.Chat;

public interface IUserChatSettingRepository: IBasicRepository<UserChatSetting,long>
{
    Task<bool> UserHasOpendImAsync(Guid userId, CancellationToken cancellationToken = default);
    Task<UserChatSetting> FindByUserIdAsync(Guid userId, CancellationToken cancellationToken = default);
}
