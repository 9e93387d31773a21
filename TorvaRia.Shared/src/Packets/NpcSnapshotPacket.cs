/*
 * Bundles, for one server tick, a batch of NPC entries, each an entity id with position and
 * velocity vectors.
 */
using System;
using System.Numerics;

namespace TorvaRia.Shared.Packets;

public readonly struct NpcSnapshotEntry
{
    public uint NpcEntityId { get; }
    public Vector3 Position { get; }
    public Vector3 Velocity { get; }

    public NpcSnapshotEntry(uint npcEntityId, Vector3 position, Vector3 velocity)
    {
        NpcEntityId = npcEntityId;
        Position = position;
        Velocity = velocity;
    }
}

public readonly struct NpcSnapshotPacket
{
    public PacketHeader Header { get; }
    public ulong ServerTick { get; }
    public NpcSnapshotEntry[] Entries { get; }

    public NpcSnapshotPacket(ulong serverTick, NpcSnapshotEntry[] entries)
    {
        Header = new PacketHeader(PacketType.NpcSnapshot);
        ServerTick = serverTick;
        // Null is rejected but an empty array is accepted; the array is kept by reference, so
        // later edits by the caller show in the packet.
        Entries = entries ?? throw new ArgumentNullException(nameof(entries));
    }
}
