/*
 * Declares a module type with no members, so it configures nothing itself.
 */
using Verto.Vcp.Modularity;

namespace EvreVex.Vcp.MessageService;

public class VcpMessageServiceDomainSharedModule : VcpModule
{
}
