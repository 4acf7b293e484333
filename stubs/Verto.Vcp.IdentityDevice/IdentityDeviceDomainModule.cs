// Stand-in for the identity device module (Verto.Vcp.IdentityDevice); its devices are in Devices.cs.
using Verto.Vcp.Modularity;

namespace Verto.Vcp.IdentityDevice;

public class IdentityDeviceDomainModule : VcpModule
{
}
