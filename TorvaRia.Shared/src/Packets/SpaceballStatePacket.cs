/*
 * Holds the replicated Spaceball state for a map: per-faction scores, the ball entity and its X/Z
 * position, the pushing faction and two countdowns.
 */
namespace TorvaRia.Shared.Packets;

/// <summary>Stato runtime di Spaceball replicato ai client della mappa.</summary>
public readonly record struct SpaceballStatePacket(
    byte ScoreOne,
    byte ScoreTwo,
    byte ScoreThree,
    uint BallNpcEntityId,
    float BallX,
    float BallZ,
    FactionId Pushing,
    ushort SecondsToRestart,
    ushort SecondsLeft)
{
    public PacketHeader Header { get; } = new(PacketType.SpaceballState);

    /// <summary>
    /// Any faction other than One, Two or Three scores 0.
    /// </summary>
    public int ScoreOf(FactionId faction) => faction switch
    {
        FactionId.One => ScoreOne,
        FactionId.Two => ScoreTwo,
        FactionId.Three => ScoreThree,
        _ => 0
    };
}
