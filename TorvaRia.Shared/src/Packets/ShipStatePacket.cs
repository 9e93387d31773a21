namespace TorvaRia.Shared.Packets;

/// <summary>
/// Server → client anchor packet establishing which entity is the local ship.
/// Clients read <see cref="PlayerEntityId"/> on the first tick to bind their
/// follow camera to the correct EntityMirror; MaximumSpeed enables predictive
/// velocity clamping client-side.
///
/// <para>Layout: Header(1) + PlayerEntityId(4) + ShipType(1) + MaximumSpeed(4) = 10 bytes packed;
/// aligned to 12 bytes in memory.</para>
/// </summary>
public readonly struct ShipStatePacket
{
    public PacketHeader Header         { get; }
    public uint         PlayerEntityId { get; }
    public ShipType     ShipType       { get; }
    public float        MaximumSpeed   { get; }

    /// <summary>True when the local ship is sitting in
    /// a capturable plot. The client's BackgroundRenderer reads this to draw the
    /// amber heavy-beam indicator (diamond + container corners) at the ship.
    /// Added at the tail so withheld-event senders that fall back to a shorter
    /// payload still parse cleanly (every packet must be read to its end).</summary>
    public bool         HeavyLaserBeam { get; }

    /// <summary>
    /// heavyLaserBeam defaults to false, so callers that never set it report the ship as outside a
    /// capturable plot.
    /// </summary>
    public ShipStatePacket(uint playerEntityId, ShipType shipType, float maximumSpeed,
                           bool heavyLaserBeam = false)
    {
        // The header is fixed to ShipState, so callers cannot build this payload under another
        // packet type.
        Header         = new PacketHeader(PacketType.ShipState);
        PlayerEntityId = playerEntityId;
        ShipType       = shipType;
        MaximumSpeed   = maximumSpeed;
        HeavyLaserBeam = heavyLaserBeam;
    }
}
