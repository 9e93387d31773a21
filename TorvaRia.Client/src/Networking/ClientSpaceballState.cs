using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>
/// The Spaceball board as last sent by the server, with the time it arrived so callers can
/// tell how old it is.
/// </summary>
public sealed class ClientSpaceballState
{
    private SpaceballStatePacket? _state;
    private double _atSeconds;

    public uint Version { get; private set; }
    public FactionId Pushing => _state?.Pushing ?? FactionId.None;
    /// <summary>The faction that scored, to mark the arena briefly.</summary>
    public FactionId LastScorer { get; private set; }

    public void Apply(SpaceballStatePacket packet, double nowSeconds)
    {
        // A goal is detected by the combined score rising. The first packet has nothing to compare
        // against and never plays the sound.
        if (_state is { } previous && packet.ScoreOne + packet.ScoreTwo + packet.ScoreThree
            > previous.ScoreOne + previous.ScoreTwo + previous.ScoreThree)
        {
            NetworkClient.Sound("world/spaceball_goal");
            // Score one is checked first, then two. Team three is assumed when neither rose, so it
            // wins no tie.
            LastScorer = (FactionId)(packet.ScoreOne > previous.ScoreOne ? 1
                : packet.ScoreTwo > previous.ScoreTwo ? 2 : 3);
        }
        _state = packet;
        _atSeconds = nowSeconds;
        Version++;
    }

    public bool TryGet(double nowSeconds, out SpaceballStatePacket packet, out double ageSeconds)
    {
        packet = _state ?? default;
        ageSeconds = nowSeconds - _atSeconds;
        return _state is not null;
    }

    /// <summary>Clears the board once the spaceball event is no longer running.</summary>
    public void RetainActive(ServerEventsStatePacket events)
    {
        // If the catalog has no spaceball entry, the board is left as it is.
        if (_state is null || !TorvaRia.Shared.Data.EventCatalog.TryGet("spaceball", out TorvaRia.Shared.Data.ServerEventDefinition definition))
        {
            return;
        }
        foreach (ServerEventEntry entry in events.Entries)
        {
            if (entry.NetworkId == definition.NetworkId && entry.Phase == ServerEventPhase.Active)
            {
                return;
            }
        }
        Reset();
    }

    public void Reset()
    {
        _state = null;
        LastScorer = FactionId.None;
        Version++;
    }
}
