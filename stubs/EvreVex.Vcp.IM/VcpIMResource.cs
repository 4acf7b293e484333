// Stand-in for the IM module's localization resource (EvreVex.Vcp.IM.Localization).
namespace EvreVex.Vcp.IM.Localization;

public class VcpIMResource
{
}
