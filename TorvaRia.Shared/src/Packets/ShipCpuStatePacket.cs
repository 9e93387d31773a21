namespace TorvaRia.Shared.Packets;

/// <summary>Server → client: a player's public CPU flags (cloak, repair).</summary>
public readonly record struct ShipCpuStatePacket(uint PlayerEntityId, bool Cloaked, bool Repairing)
{
    /// <summary>
    /// Cloaked and Repairing are independent, so both may be true together.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.ShipCpuState);
}
