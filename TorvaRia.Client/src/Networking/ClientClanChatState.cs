/*
 * Keeps one list of clan chat messages across all clans, ordered by send time and capped at 50,
 * plus the last history-end packet. Messages is a read-only wrapper built once in the constructor,
 * so it always reflects the live list.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>Cached ephemeral clan-chat slice; no new disclosure facts are implied.</summary>
public sealed class ClientClanChatState
{
    private readonly List<ClanChatMessagePacket> _messages = new();
    private readonly IReadOnlyList<ClanChatMessagePacket> _readOnlyMessages;

    public IReadOnlyList<ClanChatMessagePacket> Messages => _readOnlyMessages;
    public ClanChatHistoryEndPacket? LastHistoryEnd { get; private set; }
    public uint Version { get; private set; }

    public ClientClanChatState()
    {
        _readOnlyMessages = _messages.AsReadOnly();
    }

    public void ApplyMessage(ClanChatMessagePacket message)
    {
        int insertAt = _messages.Count;
        for (int i = 0; i < _messages.Count; i++)
        {
            ClanChatMessagePacket cached = _messages[i];
            // String == is ordinal, so text and sender must match exactly, and ClanId must match
            // too.
            if (cached.ClanId == message.ClanId
                && cached.SenderUsername == message.SenderUsername
                && cached.SentAtUnixMilliseconds == message.SentAtUnixMilliseconds
                && cached.Text == message.Text)
                return;
        }

        // Same backward walk as local chat: equal timestamps go after existing messages.
        while (insertAt > 0 &&
               _messages[insertAt - 1].SentAtUnixMilliseconds > message.SentAtUnixMilliseconds)
            insertAt--;
        _messages.Insert(insertAt, message);
        // Removing index 0 discards the oldest; a message older than every cached one is dropped
        // straight away.
        if (_messages.Count > 50)
            _messages.RemoveAt(0);
        Version++;
    }

    public void ApplyHistoryEnd(ClanChatHistoryEndPacket packet)
    {
        LastHistoryEnd = packet;
        Version++;
    }

    public void ClearHistoryEnd()
    {
        // Unlike the other mutators this leaves Version unchanged.
        LastHistoryEnd = null;
    }

    public void Reset()
    {
        _messages.Clear();
        LastHistoryEnd = null;
        Version++;
    }
}
