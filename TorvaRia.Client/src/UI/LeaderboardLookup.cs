/*
 * Delegate that looks up a leaderboard by category and scope, returning a bool with the packet and
 * its version as out values.
 */
using Godot;
using TorvaRia.Client.Networking;

namespace TorvaRia.Client.UI;

internal delegate bool LeaderboardLookup(
    TorvaRia.Shared.Packets.LeaderboardCategory category,
    TorvaRia.Shared.Packets.LeaderboardScope scope,
    out TorvaRia.Shared.Packets.LeaderboardPacket leaderboard,
    out uint version);
