/*
 * Carries a session token and its Unix-seconds expiry; ToString prints only the type name.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct SessionTokenIssuedPacket(
    string Token,
    long ExpiresAtUnixSeconds)
{
    public PacketHeader Header { get; } = new PacketHeader(PacketType.SessionTokenIssued);

    public override string ToString() => "SessionTokenIssuedPacket";
}
