/*
 * One chat line with its channel, byte scope id, sender entity id, send time in Unix milliseconds,
 * a history flag and the text.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct ChatMessagePacket
{
    public PacketHeader Header { get; }
    public ChatChannel Channel { get; }
    public byte ScopeId { get; }
    public uint SenderPlayerEntityId { get; }
    public long SentAtUnixMilliseconds { get; }
    public bool IsHistory { get; }
    public string Text { get; }
    public ChatMessagePacket(ChatChannel channel, byte scopeId,
        uint senderPlayerEntityId, long sentAtUnixMilliseconds, bool isHistory,
        string text)
    {
        this.Header = new PacketHeader(PacketType.ChatMessage);
        this.Channel = channel;
        this.ScopeId = scopeId;
        this.SenderPlayerEntityId = senderPlayerEntityId;
        this.SentAtUnixMilliseconds = sentAtUnixMilliseconds;
        this.IsHistory = isHistory;
        // Text is stored as passed, with no null, length or content check in this constructor.
        this.Text = text;
    }
}
