/*
 * Bundles premium expiry, daily grant and countdown values into one immutable packet.
 */
using System.Buffers.Binary;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Server-authoritative premium subscription state.
/// </summary>
public readonly record struct PremiumStatePacket(
    long PremiumUntilUnixSeconds,
    bool DailyGrantedToday,
    int GrantedAetheriumNow,
    int SecondsToNextDay)
{
    /// <summary>
    /// Set by initializer, not a positional parameter, so constructed packets always carry this
    /// type.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.PremiumState);
}
