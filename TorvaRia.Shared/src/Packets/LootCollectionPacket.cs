using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>State for one ship-to-loot collection tether.</summary>
public readonly struct LootCollectionPacket
{
    /// <summary>Header identifying the packet type.</summary>
    public PacketHeader Header { get; }
    /// <summary>Entity identifier of the collecting ship.</summary>
    public uint CollectorEntityId { get; }
    /// <summary>Kind of loot being collected by the tether.</summary>
    public LootKind Kind { get; }
    /// <summary>Entity identifier of the loot.</summary>
    public uint LootEntityId { get; }
    /// <summary>Collection state.</summary>
    public LootCollectionState State { get; }
    /// <summary>Server tick that produced this state.</summary>
    public ulong ServerTick { get; }

    /// <summary>Creates a tether update.</summary>
    public LootCollectionPacket(
        uint collectorEntityId,
        LootKind kind,
        uint lootEntityId,
        LootCollectionState state,
        ulong serverTick)
    {
        // All members are get-only, so the LootCollection header and every value are fixed once
        // built; default(LootCollectionPacket) skips this constructor and has a zeroed header.
        Header = new PacketHeader(PacketType.LootCollection);
        CollectorEntityId = collectorEntityId;
        Kind = kind;
        LootEntityId = lootEntityId;
        State = state;
        ServerTick = serverTick;
    }
}
