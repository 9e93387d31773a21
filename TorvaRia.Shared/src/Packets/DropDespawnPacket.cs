namespace TorvaRia.Shared.Packets;

/// <summary>
/// S→C, reliable.  A drop left the server's world — collected, the owner's
/// exclusivity window expired, or its 10-minute life ran out.  Clients remove it
/// locally; no spawn may arrive later for the same id.
/// </summary>
public readonly struct DropDespawnPacket
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; }
    /// <summary>The entity-id this packet concerns (a drop despawn also uses it as the drop id).</summary>
    public uint DropEntityId { get; }

    /// <summary>
    /// A default instance skips this constructor, so its Header is default rather than tagged
    /// DropDespawn; build despawns only through here.
    /// </summary>
    public DropDespawnPacket(uint dropEntityId)
    {
        Header = new PacketHeader(PacketType.DropDespawn);
        DropEntityId = dropEntityId;
    }
}
