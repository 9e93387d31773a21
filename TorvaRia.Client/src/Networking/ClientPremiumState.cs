/*
 * Stores the latest Premium packet and a one-shot grant. A positive GrantedAetheriumNow becomes a
 * pending amount that TryTakeGrant returns once and then clears. Version increases on every Apply
 * and Reset, letting readers detect a change by comparing numbers.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>Non-economic local-player Premium truth plus one-shot grant credits.</summary>
public sealed class ClientPremiumState
{
    private PremiumStatePacket? _state;
    private int _pendingGrant;

    public uint Version { get; private set; }

    public bool TryGet(out PremiumStatePacket state)
    {
        state = _state.GetValueOrDefault();
        return _state.HasValue;
    }

    public void Apply(PremiumStatePacket packet)
    {
        _state = packet;
        // A zero or negative grant keeps an untaken pending grant; a new positive grant overwrites
        // it rather than adding.
        if (packet.GrantedAetheriumNow > 0)
            _pendingGrant = packet.GrantedAetheriumNow;
        ++Version;
    }

    public bool TryTakeGrant(out int aetherium)
    {
        aetherium = _pendingGrant;
        if (aetherium <= 0)
            return false;

        _pendingGrant = 0;
        return true;
    }

    public void Reset()
    {
        _state = null;
        _pendingGrant = 0;
        ++Version;
    }
}
