/*
 * Contract for seeding chat data for the given user.
 */
using System.Threading.Tasks;
using JetBrains.Annotations;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Users;

namespace EvreVex.Vcp.MessageService.Chat;

public interface IChatDataSeeder
{
    Task SeedAsync(IUserData user);
}
