/*
 * Reports which clan action ran, its result code and the affected clan id.
 */
using System.Buffers.Binary;

namespace TorvaRia.Shared.Packets;

public readonly record struct ClanActionResultPacket(ClanAction Action, ClanResultCode Code, long ClanId)
{
    public PacketHeader Header { get; } = new(PacketType.ClanActionResult);
}
