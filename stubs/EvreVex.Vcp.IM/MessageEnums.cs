// Stand-in for the IM module's message enums (EvreVex.Vcp.IM.Messages).
namespace EvreVex.Vcp.IM.Messages;

public enum MessageType
{
    Text = 0
}

public enum MessageSourceType
{
    Client = 0
}
