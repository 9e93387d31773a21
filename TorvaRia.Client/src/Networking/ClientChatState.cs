/*
 * Keeps up to 50 chat messages per channel and scope pair, in send-time order. Messages whose
 * scope ChatWireRules rejects, and exact duplicates, are dropped; GetMessages returns the live
 * list or an empty array.
 */
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;

namespace TorvaRia.Client.Networking;

/// <summary>
/// Cached lossy chat slices for local and zone channels. This is cache state
/// only: drawing and input belong to the UI, and sending to NetworkClient.
/// </summary>
public sealed class ClientChatState
{
    private readonly Dictionary<(ChatChannel Channel, byte ScopeId),
            List<ChatMessagePacket>> _rooms =
        new();

    public uint Version { get; private set; }

    public IReadOnlyList<ChatMessagePacket> GetMessages(
        ChatChannel channel, byte scopeId)
    {
        return _rooms.TryGetValue((channel, scopeId), out var messages)
            ? messages
            : Array.Empty<ChatMessagePacket>();
    }

    public void ApplyMessage(ChatMessagePacket message)
    {
        if (!ChatWireRules.IsValidScope(message.Channel, message.ScopeId))
            return;
        var key = (message.Channel, message.ScopeId);
        if (!_rooms.TryGetValue(key, out var messages))
        {
            messages = new List<ChatMessagePacket>();
            _rooms.Add(key, messages);
        }
        // A duplicate has the same sender, send time and ordinal text.
        foreach (var cached in messages)
        {
            if (cached.SenderPlayerEntityId == message.SenderPlayerEntityId
                && cached.SentAtUnixMilliseconds == message.SentAtUnixMilliseconds
                && string.Equals(cached.Text, message.Text, StringComparison.Ordinal))
                return;
        }

        // Walks back from the end past newer messages, so an equal timestamp lands after existing
        // ones.
        int insertAt = messages.Count;
        while (insertAt > 0 &&
               messages[insertAt - 1].SentAtUnixMilliseconds
               > message.SentAtUnixMilliseconds)
            insertAt--;
        messages.Insert(insertAt, message);
        // Drops the first in order; a message older than all 50 is inserted and immediately
        // removed.
        if (messages.Count > 50)
            messages.RemoveAt(0);
        Version++;
    }

    public void Reset()
    {
        _rooms.Clear();
        Version++;
    }
}
