/*
 * Declares an empty class with no members.
 */
namespace EvreVex.Vcp.MessageService.Localization;

public class MessageServiceResource
{
}
