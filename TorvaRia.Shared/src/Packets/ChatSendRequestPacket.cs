/*
 * Carries a chat channel and the text to send, tagged ChatSendRequest.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct ChatSendRequestPacket
{
    public PacketHeader Header { get; }
    public ChatChannel Channel { get; }
    public string Text { get; }
    public ChatSendRequestPacket(ChatChannel channel, string text)
    {
        this.Header = new PacketHeader(PacketType.ChatSendRequest);
        this.Channel = channel;
        // Text is stored as passed, with no null or length check.
        this.Text = text;
    }
}
