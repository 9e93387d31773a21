namespace TorvaRia.Shared.Packets;

/// <summary>
/// S→C, reliable.  The server's answer to <see cref="EnterWorldRequestPacket"/>.
/// On accept, the player's own <see cref="SectorAssignPacket"/> is sent
/// immediately after this one (the client always receives its own assign,
/// whether the spawn is fresh or a returning session re-syncing).
/// </summary>
public struct EnterWorldResponsePacket
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; set; }
    /// <summary><c>true</c> when the action was accepted; a request may otherwise be rejected.</summary>
    public bool Accepted { get; set; }
    /// <summary>Why the request was rejected (<see cref="EnterWorldRejectReason.None"/> when accepted).</summary>
    public EnterWorldRejectReason RejectReason { get; set; }
    /// <summary>Server entity id assigned to the player when accepted; 0 when rejected.</summary>
    public uint PlayerEntityId { get; set; }

    /// <summary>
    /// The values are not cross-checked. On rejection, pass 0 for playerEntityId and a reason other
    /// than None; on acceptance, pass None.
    /// </summary>
    public EnterWorldResponsePacket(bool accepted, EnterWorldRejectReason rejectReason, uint playerEntityId)
    {
        // Every property has a public setter, so the fields can be changed after construction.
        // Struct copies taken before a change keep the old values.
        Header = new PacketHeader(PacketType.EnterWorldResponse);
        Accepted = accepted;
        RejectReason = rejectReason;
        PlayerEntityId = playerEntityId;
    }
}
