/*
 * Login request carrying a session token; ToString prints the type name instead of the token.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct SessionTokenLoginRequestPacket(string Token)
{
    public PacketHeader Header { get; } = new PacketHeader(PacketType.SessionTokenLoginRequest);

    public override string ToString() => "SessionTokenLoginRequestPacket";
}
