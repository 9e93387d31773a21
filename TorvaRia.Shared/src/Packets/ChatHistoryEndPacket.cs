/*
 * Carries a chat channel, a byte scope id and a message count, tagged ChatHistoryEnd.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct ChatHistoryEndPacket
{
    public PacketHeader Header { get; }
    public ChatChannel Channel { get; }
    public byte ScopeId { get; }
    /// <summary>
    /// Being a byte, the count can only express 0 to 255.
    /// </summary>
    public byte MessageCount { get; }
    public ChatHistoryEndPacket(ChatChannel channel, byte scopeId, byte messageCount)
    {
        this.Header = new PacketHeader(PacketType.ChatHistoryEnd);
        this.Channel = channel;
        this.ScopeId = scopeId;
        this.MessageCount = messageCount;
    }
}
