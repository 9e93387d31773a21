namespace TorvaRia.Shared.Packets;

/// <summary>
/// C→S, reliable.  Request a server-side economy operation.  Late (these can
/// only resolve while the client is connected — Location Code is offline).
/// </summary>
public readonly record struct EconomyRequestPacket(uint RequestId, EconomyAction Action, long ShipId)
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; } = new(PacketType.EconomyRequest);
}
