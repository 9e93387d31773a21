using System;
using System.Collections.Generic;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>
/// Bounded local history of the player group chat.
/// </summary>
public sealed class ClientGroupChatState
{
    private readonly List<GroupChatMessagePacket> _messages = new();
    private readonly IReadOnlyList<GroupChatMessagePacket> _readOnlyMessages;

    public ClientGroupChatState()
    {
        _readOnlyMessages = _messages.AsReadOnly();
    }

    /// <summary>Messages in <see cref="GroupChatMessagePacket.SentAtUnixMilliseconds"/> order.</summary>
    public IReadOnlyList<GroupChatMessagePacket> Messages => _readOnlyMessages;

    /// <summary>The most recent history bootstrap summary for the current login.</summary>
    public GroupChatHistoryEndPacket? LastHistoryEnd { get; private set; }

    /// <summary>Monotonic state version used to invalidate text and button layout.</summary>
    public uint Version { get; private set; }

    /// <summary>Stores a validated chat message, ignoring exact same-sender duplicates.</summary>
    public void ApplyMessage(GroupChatMessagePacket message)
    {
        // Matches on sender, send time and ordinal text, so receiving the same message twice
        // stores it once. The scan covers at most 50 entries.
        foreach (GroupChatMessagePacket existing in _messages)
        {
            if (existing.SenderPlayerEntityId == message.SenderPlayerEntityId &&
                existing.SentAtUnixMilliseconds == message.SentAtUnixMilliseconds &&
                string.Equals(existing.Text, message.Text, StringComparison.Ordinal))
            {
                return;
            }
        }

        int insertIndex = _messages.Count;
        // Walks back from the tail, so an in-order arrival is appended in one step. Equal
        // timestamps keep arrival order because only strictly later entries are passed.
        while (insertIndex > 0 && _messages[insertIndex - 1].SentAtUnixMilliseconds > message.SentAtUnixMilliseconds)
        {
            insertIndex--;
        }

        _messages.Insert(insertIndex, message);
        // History is capped at 50. The oldest entry is dropped, which is the new message itself
        // when it is older than all 50 stored ones.
        if (_messages.Count > 50)
        {
            _messages.RemoveAt(0);
        }

        Version++;
    }

    /// <summary>Stores a history bootstrap summary.</summary>
    public void ApplyHistoryEnd(GroupChatHistoryEndPacket packet)
    {
        LastHistoryEnd = packet;
        Version++;
    }

    /// <summary>Clears the latest bootstrap summary after it has been shown once.</summary>
    public void ClearHistoryEnd()
    {
        // Unlike ApplyHistoryEnd, this does not bump Version.
        LastHistoryEnd = null;
    }

    /// <summary>Clears chat state, used when the client returns to login.</summary>
    public void Reset()
    {
        _messages.Clear();
        LastHistoryEnd = null;
        Version++;
    }
}
