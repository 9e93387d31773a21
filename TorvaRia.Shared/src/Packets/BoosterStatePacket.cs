/*
 * Immutable booster update: the kind and seconds just granted, plus the timers still running.
 */
using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

public readonly record struct BoosterTimer(BoosterKind Kind, int SecondsLeft);

public readonly struct BoosterStatePacket
{
    public PacketHeader Header { get; }
    public BoosterKind GrantedKind { get; }
    public int GrantedSeconds { get; }
    public BoosterTimer[] Active { get; }
    public BoosterStatePacket(BoosterKind grantedKind, int grantedSeconds, BoosterTimer[] active)
    {
        this.Header = new PacketHeader(PacketType.BoosterState);
        this.GrantedKind = grantedKind;
        this.GrantedSeconds = grantedSeconds;
        // The array reference is kept as given, not copied, so later writes to its elements show
        // through.
        this.Active = active;
    }
}
