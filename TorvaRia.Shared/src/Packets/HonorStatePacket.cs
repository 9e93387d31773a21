namespace TorvaRia.Shared.Packets;

/// <summary>
/// S→C. The player's current weekly honor standing, together with the
/// most recent honor change.
/// </summary>
public readonly record struct HonorStatePacket(
    DateOnly WeekStart,
    int WeeklyHonor,
    int WeeklyKills,
    int WeeklyDeaths,
    int WeeklyRank,
    long LifetimeHonor,
    byte TitleId,
    int SecondsToReset,
    int LastDelta,
    HonorReason LastReason,
    bool LastWasDeath,
    uint LastOtherPlayerEntityId)
{
    /// <summary>
    /// Set only when a constructor runs, so a default(HonorStatePacket) carries a default header
    /// instead of HonorState.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.HonorState);
}
