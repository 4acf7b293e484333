/*
 * Holds the connection string name plus the table prefix and schema for message storage. The
 * prefix and schema start from shared defaults and have public setters, so they can be reassigned.
 */
using Verto.Vcp.Data;

namespace EvreVex.Vcp.MessageService;

public class VcpMessageServiceDbProperties
{
    public const string ConnectionStringName = "MessageService";
    public static string DbTablePrefix { get; set; } = VcpCommonDbProperties.DbTablePrefix + "Messaging";

    public static string DbSchema { get; set; } = VcpCommonDbProperties.DbSchema;

    public VcpMessageServiceDbProperties()
    {
    }
}
