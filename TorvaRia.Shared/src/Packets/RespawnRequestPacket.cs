using System.Diagnostics.CodeAnalysis;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Asks the server to bring the player's pilot back after a wreck.
/// </summary>
/// <remarks>
/// There is no position on the wire: the server decides where the pilot respawns.
/// </remarks>
public readonly struct RespawnRequestPacket
{
    public PacketHeader Header { get; }

    /// <summary>
    /// A parameterless constructor lets new() set the header. default(RespawnRequestPacket) leaves
    /// it unset.
    /// </summary>
    public RespawnRequestPacket() => Header = new PacketHeader(PacketType.RespawnRequest);
}
