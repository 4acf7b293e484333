// Stand-in for the IM module's friend contract (EvreVex.Vcp.IM.Contract).
namespace EvreVex.Vcp.IM.Contract;

public class UserFriend
{
}
