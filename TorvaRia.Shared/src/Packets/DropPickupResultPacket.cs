namespace TorvaRia.Shared.Packets;

/// <summary>
/// S→C, reliable.  Reply to a pickup request.  Accepted carries the ore the
/// server actually deposited (space permitting — ore piles and cache gold/ore).
/// Rejected is a silent no-op for the client, except OutOfRange which triggers
/// its own timing-skew correction (DropFeature.md §7.2).
/// </summary>
public readonly struct DropPickupResultPacket
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; }
    /// <summary>The caller-assigned id, echoed in the reply so the sender can match responses to requests.</summary>
    public uint RequestId { get; }
    /// <summary>The entity-id this packet concerns (a drop despawn also uses it as the drop id).</summary>
    public uint DropEntityId { get; }
    /// <summary><c>true</c> when the action was accepted; a request may otherwise be rejected.</summary>
    public bool Accepted { get; }
    /// <summary>Why the request was rejected (<see cref="DropPickupRejectReason.None"/> when accepted).</summary>
    public DropPickupRejectReason RejectReason { get; }
    /// <summary>Ferrite deposited (flat wire fields, no array allocation).</summary>
    public ushort Ferrite { get; }
    /// <summary>Silicium the server actually deposited (drop waste — space permitting).</summary>
    public ushort Silicium { get; }
    /// <summary>Cobalt the server actually deposited (drop waste — space permitting).</summary>
    public ushort Cobalt { get; }
    /// <summary>Pyronite the server actually deposited (drop waste — space permitting).</summary>
    public ushort Pyronite { get; }
    /// <summary>Cryonite the server actually deposited (drop waste — space permitting).</summary>
    public ushort Cryonite { get; }

    /// <summary>
    /// The ore amounts default to zero, so a rejection needs only the first four arguments. A
    /// rejection still echoes DropEntityId so the client can find the drop.
    /// </summary>
    public DropPickupResultPacket(uint requestId, uint dropEntityId, bool accepted,
        DropPickupRejectReason rejectReason, ushort ferrite = 0,
        ushort silicium = 0, ushort cobalt = 0, ushort pyronite = 0, ushort cryonite = 0)
    {
        Header = new PacketHeader(PacketType.DropPickupResult);
        RequestId = requestId;
        DropEntityId = dropEntityId;
        // Nothing here ties Accepted to RejectReason. Callers pass DropPickupRejectReason.None
        // when accepting and leave the ore at zero when rejecting.
        Accepted = accepted;
        RejectReason = rejectReason;
        // Each ore is a ushort capped at 65535. CollectedOre adds them as int, so even five full
        // fields (5 × 65535 = 327,675) cannot overflow.
        Ferrite = ferrite;
        Silicium = silicium;
        Cobalt = cobalt;
        Pyronite = pyronite;
        Cryonite = cryonite;
    }

    /// <summary>
    /// Combined ore actually deposited — the single number the ship-capacity
    /// flyup overlay counts.  Each ore has its own panel row; the flyup shows
    /// the total above the ship.
    /// </summary>
    public int CollectedOre => Ferrite + Silicium + Cobalt + Pyronite + Cryonite;

    /// <summary>The amount deposited for <paramref name="ore"/>; 0 for non-ore types.</summary>
    public ushort Collected(ResourceType ore) => ore switch
    {
        ResourceType.Ferrite => Ferrite,
        ResourceType.Silicium => Silicium,
        ResourceType.Cobalt => Cobalt,
        ResourceType.Pyronite => Pyronite,
        ResourceType.Cryonite => Cryonite,
        _ => 0,
    };
}
