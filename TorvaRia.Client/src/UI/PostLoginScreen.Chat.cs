/*
 * Drives the chat panel. A picker chooses an ordinary channel, group chat or clan chat, and group
 * and clan are recognised by their own picker ids. Sending passes the trimmed input to the client
 * send method for that choice. Each refresh path remembers what it last drew (a version with a
 * channel and scope, or a group or clan id with a version) and rebuilds the text only when one of
 * these changed or force is set. Choosing a channel sets whether input is editable, may request
 * history from the server, and then forces a redraw.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using System.Linq;
using System.Text;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen
{
    /// <summary>
    /// The picker id is read as a ChatChannel through a byte cast. Every caller shown checks the
    /// group and clan ids first, so only ordinary channel ids reach this cast.
    /// </summary>
    private ChatChannel GetSelectedChatChannel() => (ChatChannel)(byte)_chatChannelPicker.GetSelectedId();

    private bool IsGroupChatSelected() => _chatChannelPicker.GetSelectedId() == GroupChatPickerId;

    private bool IsClanChatSelected() => _chatChannelPicker.GetSelectedId() == ClanChatPickerId;

    /// <summary>
    /// The scope selects which stored history is shown. Global and System share 0, and Faction uses
    /// the account faction or 0 while unknown. Sector uses the sector id cast to byte, and any
    /// other channel uses 255.
    /// </summary>
    private static byte GetChatScope(NetworkClient client, ChatChannel channel) => channel switch
    {
        ChatChannel.Global or ChatChannel.System => 0,
        ChatChannel.Faction => client.TryGetAccountFaction(out var faction) ? (byte)faction.Faction : (byte)0,
        ChatChannel.Sector => (byte)client.CurrentSectorId,
        _ => byte.MaxValue
    };

    /// <summary>
    /// Group and clan return early without touching editability here, because their refresh methods
    /// set it themselves and request their own history.
    /// </summary>
    private void OnChatChannelSelected(long index)
    {
        if (IsGroupChatSelected())
        {
            RefreshChatUi(force: true);
            return;
        }

        if (IsClanChatSelected())
        {
            RefreshChatUi(force: true);
            return;
        }

        var channel = GetSelectedChatChannel();
        // The System channel is read-only for the player, so input and the send button are turned
        // off and a notice replaces the feedback.
        var editable = channel != ChatChannel.System;
        _chatInput.Editable = editable;
        _chatSendButton.Disabled = !editable;
        _chatFeedback.Text = editable ? "" : "Canale riservato al server";
        if (_networkService.Client.IsInWorld)
            _networkService.Client.SendChatHistoryRequest(channel);
        RefreshChatUi(force: true);
    }

    private void OnChatSubmitted(string text) => TrySendChatLine();

    /// <summary>
    /// The client send methods decide validity and return false when they reject the text. On
    /// failure the input is kept so it can be edited and resent.
    /// </summary>
    private void TrySendChatLine()
    {
        var text = _chatInput.Text.Trim();
        var sent = IsGroupChatSelected()
            ? _networkService.Client.SendGroupChatMessage(text)
            : IsClanChatSelected()
                ? _networkService.Client.SendClanChatMessage(text)
                : _networkService.Client.SendChatMessage(GetSelectedChatChannel(), text);
        if (sent)
        {
            _chatInput.Clear();
            _chatInput.ReleaseFocus();
            _chatFeedback.Text = "";
            return;
        }

        _chatFeedback.Text = "Messaggio non valido o chat non disponibile";
    }

    private void RefreshChatUi(bool force = false)
    {
        var client = _networkService.Client;
        // Outside the world nothing is redrawn. The flag that records a history request in the
        // world is cleared.
        if (!client.IsInWorld)
        {
            _chatHistoryRequestedInWorld = false;
            return;
        }

        if (IsGroupChatSelected())
        {
            RefreshGroupChatUi(client, force);
            return;
        }

        if (IsClanChatSelected())
        {
            RefreshClanChatUi(client, force);
            return;
        }

        var channel = GetSelectedChatChannel();
        var scope = GetChatScope(client, channel);
        // Skip the rebuild when nothing changed. For example, if version 7 is still current on the
        // same channel and scope, there is no work. If the faction changes, Faction's scope
        // changes and the text is rebuilt.
        if (!force && _displayedChatVersion == client.Chat.Version &&
            _displayedChatChannel == channel && _displayedChatScope == scope)
            return;

        _displayedChatVersion = client.Chat.Version;
        _displayedChatChannel = channel;
        _displayedChatScope = scope;
        var text = new StringBuilder();
        foreach (var message in client.Chat.GetMessages(channel, scope))
        {
            // A line break goes before each message except the first, so the text never ends with
            // an empty line.
            if (text.Length > 0) text.AppendLine();
            text.Append(message.Channel == ChatChannel.System
                ? "Sistema: "
                : $"Pilota #{message.SenderPlayerEntityId}: ");
            text.Append(message.Text);
        }
        _chatMessages.Text = text.Length == 0 ? "Nessun messaggio in questa stanza" : text.ToString();
    }

    /// <summary>
    /// Group id 0 means no group.
    /// </summary>
    private void RefreshGroupChatUi(NetworkClient client, bool force)
    {
        var groupId = client.Groups.GroupId;
        var hasGroup = groupId != 0;
        _chatInput.Editable = hasGroup;
        _chatSendButton.Disabled = !hasGroup;
        if (!hasGroup)
            _chatFeedback.Text = "Entra in un gruppo per usare questa chat";
        else if (_displayedGroupChatId == 0)
            _chatFeedback.Text = "";

        // History is requested when the group differs from the one shown. The id is stored below
        // on that same call, so one request goes out per change.
        if (hasGroup && _displayedGroupChatId != groupId)
            client.SendGroupChatHistoryRequest();

        if (!force && _displayedGroupChatId == groupId &&
            _displayedGroupChatVersion == client.GroupChat.Version)
            return;

        // These are stored before the no-group return, so the placeholder is not redrawn on every
        // call.
        _displayedGroupChatId = groupId;
        _displayedGroupChatVersion = client.GroupChat.Version;

        if (!hasGroup)
        {
            _chatMessages.Text = "Nessun gruppo attivo";
            return;
        }

        var text = new StringBuilder();
        foreach (var message in client.GroupChat.Messages)
        {
            if (text.Length > 0) text.AppendLine();
            text.Append($"Pilota #{message.SenderPlayerEntityId}: ");
            text.Append(message.Text);
        }
        _chatMessages.Text = text.Length == 0 ? "Nessun messaggio del gruppo" : text.ToString();
    }

    /// <summary>
    /// A null OwnClan maps to id 0, and only a positive id counts as a clan. Unlike group chat,
    /// feedback is overwritten on every call.
    /// </summary>
    private void RefreshClanChatUi(NetworkClient client, bool force)
    {
        var ownClan = client.Clans.OwnClan;
        var clanId = ownClan?.ClanId ?? 0;
        var hasClan = clanId > 0;
        _chatInput.Editable = hasClan;
        _chatSendButton.Disabled = !hasClan;
        _chatFeedback.Text = hasClan ? "" : "Entra in un clan per usare questa chat";

        if (hasClan && _displayedClanChatId != clanId)
            client.SendClanChatHistoryRequest();

        if (!force && _displayedClanChatId == clanId &&
            _displayedClanChatVersion == client.ClanChat.Version)
            return;

        _displayedClanChatId = clanId;
        _displayedClanChatVersion = client.ClanChat.Version;

        if (!hasClan)
        {
            _chatMessages.Text = "Nessun clan attivo";
            return;
        }

        var text = new StringBuilder();
        foreach (var message in client.ClanChat.Messages)
        {
            if (text.Length > 0) text.AppendLine();
            // Clan lines are labelled with the sender's username, not an entity id.
            text.Append(message.SenderUsername).Append(": ");
            text.Append(message.Text);
        }
        _chatMessages.Text = text.Length == 0 ? "Nessun messaggio del clan" : text.ToString();
    }
}
