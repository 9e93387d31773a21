/*
 * Carries only a chat channel, with the header fixed to ChatHistoryRequest.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct ChatHistoryRequestPacket
{
    public PacketHeader Header { get; }
    public ChatChannel Channel { get; }
    public ChatHistoryRequestPacket(ChatChannel channel)
    {
        this.Header = new PacketHeader(PacketType.ChatHistoryRequest);
        this.Channel = channel;
    }
}
