/*
 * Asks for clan chat history and carries nothing but its header.
 */
using System.Buffers.Binary;

namespace TorvaRia.Shared.Packets;

public readonly record struct ClanChatHistoryRequestPacket
{
    public PacketHeader Header { get; } = new(PacketType.ClanChatHistoryRequest);

    /// <summary>
    /// The Header initializer needs this explicit constructor to run; a default instance skips it
    /// and leaves Header zeroed.
    /// </summary>
    public ClanChatHistoryRequestPacket()
    {
    }
}
