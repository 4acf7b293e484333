using System;
using Verto.Vcp;
using Verto.Vcp.EventBus;
using EvreVex.Vcp.IM.Messages;

namespace EvreVex.Vcp.MessageService.Chat;

/// <summary>
/// Represents a chat message sent between two users.
/// </summary>
public class UserMessage : Message
{
    /// <summary>
    /// Receiver user id.
    /// </summary>
    public virtual Guid ReceiveUserId { get; set; }

    protected UserMessage()
    {
    }

    /// <summary>
    /// Sender, content, type, source and tenant go to the base Message, and only the receiver is
    /// kept here. The defaults are a text message from the client.
    /// </summary>
    public UserMessage(
        long id,
        Guid sendUserId, 
        string sendUserName, 
        Guid receiveUserId, 
        string content,
        MessageType type = MessageType.Text, 
        MessageSourceType source = MessageSourceType.Client,
        Guid? tenantId = null)
        : base(id, sendUserId,sendUserName, content, type, source, tenantId)
    {
        ReceiveUserId = receiveUserId;
    }
}
