namespace TorvaRia.Shared.Packets;

/// <summary>
/// Server→client — <see cref="PacketType.ClanPendingReset"/>. Drops every pending row for the
/// recipient.
/// </summary>
public readonly record struct ClanPendingResetPacket(uint Revision)
{
    /// <summary>
    /// A default instance leaves Header unset, not ClanPendingReset.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.ClanPendingReset);
}
