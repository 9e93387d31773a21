/*
 * Revoke request carrying a session token; ToString prints the type name instead of the token.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct SessionTokenRevokeRequestPacket(string Token)
{
    public PacketHeader Header { get; } = new PacketHeader(PacketType.SessionTokenRevokeRequest);

    public override string ToString() => "SessionTokenRevokeRequestPacket";
}
