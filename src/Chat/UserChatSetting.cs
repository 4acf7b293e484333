using Verto.Vcp.Domain.Entities;

namespace EvreVex.Vcp.MessageService.Chat;

/// <summary>
/// A user's chat settings.
/// </summary>
public class UserChatSetting : Entity<long>
{
}
