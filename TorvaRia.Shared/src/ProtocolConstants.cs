/*
 * Holds the protocol version, server port and connection key constants.
 */
namespace TorvaRia.Shared;

public static class ProtocolConstants
{
    public const ushort CurrentProtocolVersion = 111;
    public const int ServerPort = 9050;
    public const string ConnectionKey = "TorvaRiaWar";
}
