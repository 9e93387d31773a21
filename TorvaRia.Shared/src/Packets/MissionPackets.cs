namespace TorvaRia.Shared.Packets;

// ============================================================================
//  Mission acceptance and mission-chain progress.
// ============================================================================

/// <summary>
/// Client → server: request to accept a mission at the current station.
/// Empty body — the type carries everything the server needs.
/// </summary>
public readonly struct MissionAcceptRequestPacket
{
    public PacketHeader Header { get; }

    /// <summary>
    /// This explicit parameterless constructor makes new() set the header.
    /// default(MissionAcceptRequestPacket) and array elements bypass it and keep a default Header.
    /// </summary>
    public MissionAcceptRequestPacket()
    {
        Header = new(PacketType.MissionAcceptRequest);
    }
}

/// <summary>
/// Server → client result of <see cref="MissionAcceptRequestPacket"/>,
/// expressed as a result code.
/// </summary>
public readonly struct MissionAcceptResultPacket
{
    public PacketHeader Header { get; }
    public MissionAcceptResultCode Code { get; }

    public MissionAcceptResultPacket(MissionAcceptResultCode code)
    {
        Header = new(PacketType.MissionAcceptResult);
        Code = code;
    }
}

/// <summary>
/// Server → client authoritative mission-chain progress: chain id, step and
/// progress within that step.
/// </summary>
public readonly record struct MissionChainStatePacket(
    byte ChainId,
    byte Step,
    ushort Progress)
{
    /// <summary>
    /// The byte fields cap chain id and step at 255. Progress is limited to 0–65535.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.MissionChainState);
}
