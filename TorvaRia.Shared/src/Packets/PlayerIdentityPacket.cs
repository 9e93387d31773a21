using System.Buffers.Binary;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Server-authoritative player progression identity: title, faction, rank and rift completions.
/// </summary>
public readonly record struct PlayerIdentityPacket(
    uint PlayerEntityId,
    string Username,
    string ClanTag,
    float MaximumHull,
    float MaximumShield,
    byte TitleId     = 0,
    FactionId Faction = FactionId.None,
    byte RankId      = 0,
    RiftCompletionCounts RiftCompletions = default)
{
    /// <summary>
    /// Every instance carries PlayerIdentity; because it is not positional, deconstruction skips it
    /// and callers cannot pass it in.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.PlayerIdentity);
}
