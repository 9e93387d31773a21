namespace TorvaRia.Shared.Packets;

/// <summary>
/// C→S, reliable.  The player asks to collect a nearby drop — ore pile or loot
/// cache.  Cache drops need no distinct request: the S→C spawn carries the kind.
/// The server revalidates range and ownership.
/// </summary>
public readonly struct DropPickupRequestPacket
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; }
    /// <summary>The caller-assigned id, echoed in the reply so the sender can match responses to requests.</summary>
    public uint RequestId { get; }
    /// <summary>The entity-id this packet concerns (a drop despawn also uses it as the drop id).</summary>
    public uint DropEntityId { get; }

    /// <summary>
    /// RequestId comes back unchanged in DropPickupResultPacket. Reusing an id while an earlier
    /// request is still unanswered leaves the replies impossible to tell apart.
    /// </summary>
    public DropPickupRequestPacket(uint requestId, uint dropEntityId)
    {
        Header = new PacketHeader(PacketType.DropPickupRequest);
        RequestId = requestId;
        DropEntityId = dropEntityId;
    }
}
