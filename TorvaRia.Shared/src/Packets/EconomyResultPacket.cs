namespace TorvaRia.Shared.Packets;

/// <summary>
/// S→C, reliable.  Result of an <see cref="EconomyRequestPacket"/>.
/// </summary>
public readonly record struct EconomyResultPacket(
    uint RequestId,
    EconomyAction Action,
    EconomyResultCode Code)
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; } = new(PacketType.EconomyResult);
}
