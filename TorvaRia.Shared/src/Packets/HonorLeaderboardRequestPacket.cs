namespace TorvaRia.Shared.Packets;

/// <summary>
/// C→S, empty. Asks the server for the current honor leaderboard.
/// </summary>
public readonly record struct HonorLeaderboardRequestPacket()
{
    /// <summary>
    /// The empty () constructor makes new() run this initializer; default() skips it.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.HonorLeaderboardRequest);
}
