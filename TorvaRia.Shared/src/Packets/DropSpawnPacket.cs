using System.Numerics;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// S→C, reliable.  A drop ore pile or data-cache crate now exists in the
/// recipient's sector, whether it was just killed or is syncing on sector entry.
/// Ownership is encoded in the packet: the owner sees the personal loot crate glow
/// green during its exclusive window; everyone else sees a red ownerless pile.
/// </summary>
public readonly struct DropSpawnPacket
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; }
    /// <summary>The entity-id this packet concerns (a drop despawn also uses it as the drop id).</summary>
    public uint DropEntityId { get; }
    public SectorId SectorId { get; }
    public Vector3 Position { get; }
    /// <summary>The carried item type — an ore type or a positive unique-item id (DropFeature.md §5.1/§5.6).</summary>
    public int ItemDefinitionId { get; }
    /// <summary>How much of the carried item the drop holds (ore units, or 1 for a unique).</summary>
    public int Quantity { get; }
    /// <summary>Absolute server tick the drop was created at (for the collection-progress fill).</summary>
    public ulong CreatedAtTick { get; }
    /// <summary>Absolute tick when the owner's exclusive window ends.</summary>
    public ulong ExclusiveUntilTick { get; }
    /// <summary>Absolute tick when the drop despawns regardless of ownership.</summary>
    public ulong ExpiresAtTick { get; }
    /// <summary>
    /// Set separately for each recipient: the owner gets true and everyone else false. A drop is
    /// therefore sent as one packet per recipient, not one shared copy.
    /// </summary>
    public bool IsOwner { get; }
    /// <summary>Whether this is an encrypted loot cache — the client renders it as
    /// a glowing crate rather than an ore pile (DropFeature.md §5.6).</summary>
    public bool IsEncrypted { get; }

    /// <summary>
    /// The three tick values are absolute server ticks, not durations. Clients compare them with
    /// the server tick to fill the progress bar and time the exclusive window.
    /// </summary>
    public DropSpawnPacket(uint dropEntityId, SectorId sectorId, Vector3 position,
        int itemDefinitionId, int quantity, ulong createdAtTick,
        ulong exclusiveUntilTick, ulong expiresAtTick, bool isOwner,
        bool isEncrypted = false)
    {
        Header = new PacketHeader(PacketType.DropSpawn);
        DropEntityId = dropEntityId;
        SectorId = sectorId;
        Position = position;
        // Either an ore type or a positive unique-item id. For a unique, Quantity is 1.
        ItemDefinitionId = itemDefinitionId;
        Quantity = quantity;
        CreatedAtTick = createdAtTick;
        ExclusiveUntilTick = exclusiveUntilTick;
        ExpiresAtTick = expiresAtTick;
        IsOwner = isOwner;
        // isEncrypted defaults to false, so callers that leave it out spawn an ore pile, not a
        // cache crate.
        IsEncrypted = isEncrypted;
    }
}
