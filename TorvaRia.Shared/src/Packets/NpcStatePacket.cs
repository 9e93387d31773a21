/*
 * Immutable view of one NPC's type, species id, variant, hull, shield and lifecycle state at a
 * server tick, plus the tick at which it respawns.
 */
using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

public readonly struct NpcStatePacket
{
    public PacketHeader Header { get; }
    public uint NpcEntityId { get; }
    public NpcType Type { get; }
    public ushort SpeciesNetworkId { get; }
    public NpcVariant Variant { get; }
    public float Hull { get; }
    public float Shield { get; }
    public NpcLifecycleState State { get; }
    public ulong ServerTick { get; }
    public ulong RespawnAtTick { get; }

    public NpcStatePacket(
        uint npcEntityId,
        NpcType type,
        float hull,
        float shield,
        NpcLifecycleState state,
        ulong serverTick,
        ulong respawnAtTick,
        ushort speciesNetworkId = 0,
        NpcVariant variant = NpcVariant.Standard)
    {
        // Parameter order differs from property order; callers passing only the first seven values
        // get species id 0 and the Standard variant.
        Header = new PacketHeader(PacketType.NpcState);
        NpcEntityId = npcEntityId;
        Type = type;
        SpeciesNetworkId = speciesNetworkId;
        Variant = variant;
        Hull = hull;
        Shield = shield;
        State = state;
        ServerTick = serverTick;
        RespawnAtTick = respawnAtTick;
    }
}
