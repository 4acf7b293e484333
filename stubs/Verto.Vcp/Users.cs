// Stand-in for the framework's user data contract (Verto.Vcp.Users).
namespace Verto.Vcp.Users;

public interface IUserData
{
}
