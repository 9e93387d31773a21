/*
 * Builds the group panel's controls in code, sends group actions through the NetworkClient, and
 * redraws the panel from the client's group state. Initialize must run before any other member,
 * because every control field is used with the null-forgiving operator. Refresh rebuilds the
 * member text and the member picker, then sets which buttons are enabled. It skips the redraw when
 * the group state's Version matches the last one drawn, unless forced. The picker's item index is
 * the index into _groupSelectableMemberIds, which turns a selection into a player entity id.
 */
using System;
using System.Collections.Generic;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;

namespace TorvaRia.Client.UI;

internal partial class GroupPanelView : PanelContainer
{
    private NetworkClient? _client;
    private Label? _groupMembersLabel;
    private Label? _groupInvitationLabel;
    private Label? _groupFeedback;
    private LineEdit? _groupInviteTarget;
    private OptionButton? _groupMemberPicker;
    private Button? _groupInviteButton;
    private Button? _groupAcceptButton;
    private Button? _groupDeclineButton;
    private Button? _groupLeaveButton;
    private Button? _groupRemoveButton;
    private Button? _groupTransferButton;
    /// <summary>
    /// Runs parallel to the picker's items: item i stands for the member id at index i. Both are
    /// cleared and refilled together in Refresh.
    /// </summary>
    private readonly List<uint> _groupSelectableMemberIds = new();
    /// <summary>
    /// Starts at uint.MaxValue, so the first unforced Refresh redraws for any group Version other
    /// than uint.MaxValue.
    /// </summary>
    private uint _displayedGroupVersion = uint.MaxValue;

    /// <summary>
    /// Throws a NullReferenceException if read before Initialize has created the field.
    /// </summary>
    public bool HasTextInputFocus => _groupInviteTarget!.HasFocus();

    public void Initialize(NetworkClient client)
    {
        _client = client;
        Name = "GroupPanel";
        OffsetLeft = 20f;
        OffsetRight = 390f;
        OffsetTop = 60f;
        OffsetBottom = 295f;
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;

        var content = new VBoxContainer();
        AddChild(content);
        content.AddChild(new Label { Text = "GRUPPO (MAX 5)", ThemeTypeVariation = "TitleLabel" });
        _groupMembersLabel = new Label { Text = "Nessun gruppo", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        content.AddChild(_groupMembersLabel);

        var inviteRow = new HBoxContainer();
        content.AddChild(inviteRow);
        _groupInviteTarget = new LineEdit
        {
            PlaceholderText = "PlayerEntityId da invitare",
            MaxLength = 10,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        // Forced because the Invite button's state depends on this text, while the group Version
        // does not change when the text is typed.
        _groupInviteTarget.TextChanged += _ => Refresh(force: true);
        inviteRow.AddChild(_groupInviteTarget);
        _groupInviteButton = new Button { Text = "Invita" };
        _groupInviteButton.Pressed += () =>
        {
            // Text that does not parse as a uint sends nothing and leaves the feedback label
            // unchanged.
            if (uint.TryParse(_groupInviteTarget.Text.Trim(), out uint targetId))
                TrySendGroupAction(GroupAction.Invite, targetId);
        };
        inviteRow.AddChild(_groupInviteButton);

        var invitationRow = new HBoxContainer();
        content.AddChild(invitationRow);
        _groupInvitationLabel = new Label { Text = "Nessun invito" };
        invitationRow.AddChild(_groupInvitationLabel);
        _groupAcceptButton = new Button { Text = "Accetta" };
        _groupAcceptButton.Pressed += () => TrySendGroupAction(GroupAction.Accept);
        invitationRow.AddChild(_groupAcceptButton);
        _groupDeclineButton = new Button { Text = "Rifiuta" };
        _groupDeclineButton.Pressed += () => TrySendGroupAction(GroupAction.Decline);
        invitationRow.AddChild(_groupDeclineButton);

        var leaderRow = new HBoxContainer();
        content.AddChild(leaderRow);
        _groupMemberPicker = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Forced so the redraw runs even though the group Version is the same; the previous
        // selection is kept by id.
        _groupMemberPicker.ItemSelected += _ => Refresh(force: true);
        leaderRow.AddChild(_groupMemberPicker);
        _groupRemoveButton = new Button { Text = "Rimuovi" };
        _groupRemoveButton.Pressed += () => TrySendGroupAction(GroupAction.Remove, GetSelectedGroupMemberId());
        leaderRow.AddChild(_groupRemoveButton);
        _groupTransferButton = new Button { Text = "Guida" };
        _groupTransferButton.Pressed += () => TrySendGroupAction(GroupAction.TransferLeadership, GetSelectedGroupMemberId());
        leaderRow.AddChild(_groupTransferButton);

        _groupLeaveButton = new Button { Text = "Esci dal gruppo" };
        _groupLeaveButton.Pressed += () => TrySendGroupAction(GroupAction.Leave);
        content.AddChild(_groupLeaveButton);
        _groupFeedback = new Label { Text = string.Empty };
        content.AddChild(_groupFeedback);
    }

    private uint GetSelectedGroupMemberId()
    {
        int selected = _groupMemberPicker!.Selected;
        // Falls back to 0 when nothing is selected (Selected is -1) or the index is outside the
        // list, so Remove and TransferLeadership then send target 0.
        return selected >= 0 && selected < _groupSelectableMemberIds.Count ? _groupSelectableMemberIds[selected] : 0;
    }

    private void TrySendGroupAction(GroupAction action, uint targetId = 0)
    {
        // The feedback here reflects only whether the client took the request. The server's answer
        // appears later through LastActionResult in Refresh.
        bool accepted = _client!.SendGroupAction(action, targetId);
        _groupFeedback!.Text = accepted ? "Richiesta inviata; attendo il server" : "Richiesta gruppo non disponibile";
    }

    public void Refresh(bool force = false)
    {
        var client = _client!;
        var groups = client.Groups;
        // Returns before recording the Version, so the first Refresh once in the world still
        // redraws.
        if (!client.IsInWorld) return;
        if (!force && _displayedGroupVersion == groups.Version) return;

        _displayedGroupVersion = groups.Version;
        // Read before the clears below; after them GetSelectedGroupMemberId would always return 0.
        uint previousSelection = GetSelectedGroupMemberId();
        _groupMemberPicker!.Clear();
        _groupSelectableMemberIds.Clear();
        if (groups.HasGroup)
        {
            var names = new System.Text.StringBuilder();
            names.Append($"Guida #{groups.LeaderPlayerEntityId} · Membri:");
            foreach (uint memberId in groups.MemberPlayerEntityIds)
            {
                names.Append(' ').Append('#').Append(memberId);
                if (memberId == client.PlayerEntityId) names.Append(" (tu)");
                else
                {
                    // The local player is left out of the picker, so Remove and TransferLeadership
                    // never target oneself.
                    _groupSelectableMemberIds.Add(memberId);
                    _groupMemberPicker.AddItem($"#{memberId}");
                }
            }
            _groupMembersLabel!.Text = names.ToString();
        }
        else _groupMembersLabel!.Text = "Nessun gruppo";
        // For example, if #42 was selected and is now at index 1, index 1 is selected again. If
        // #42 has left, IndexOf gives -1 and the first entry is selected instead.
        int restoredSelection = _groupSelectableMemberIds.IndexOf(previousSelection);
        if (_groupSelectableMemberIds.Count > 0)
            _groupMemberPicker.Select(restoredSelection >= 0 ? restoredSelection : 0);

        bool hasInvitation = groups.PendingInvitation is not null;
        _groupInvitationLabel!.Text = groups.PendingInvitation is { } invitation ? $"Invito da #{invitation.LeaderPlayerEntityId}" : "Nessun invito";
        bool isLeader = groups.HasGroup && groups.LeaderPlayerEntityId == client.PlayerEntityId;
        // For example, " 7 " trims to 7 and is valid unless 7 is the local player's id. Empty
        // text, 0 and the player's own id all disable Invite.
        bool hasValidInviteTarget = uint.TryParse(_groupInviteTarget!.Text.Trim(), out uint inviteTargetId) &&
                                    inviteTargetId != 0 && inviteTargetId != client.PlayerEntityId;
        // A player without a group may invite. A grouped player may invite only as leader and only
        // while the group is below GroupWireRules.MaximumMembers.
        _groupInviteButton!.Disabled = !hasValidInviteTarget || (groups.HasGroup && !isLeader) ||
                                       groups.MemberPlayerEntityIds.Count >= GroupWireRules.MaximumMembers;
        _groupAcceptButton!.Disabled = !hasInvitation;
        _groupDeclineButton!.Disabled = !hasInvitation;
        _groupLeaveButton!.Disabled = !groups.HasGroup;
        // Remove and TransferLeadership share this rule: leader only, with at least one other member.
        _groupMemberPicker.Disabled = !isLeader || _groupSelectableMemberIds.Count == 0;
        _groupRemoveButton!.Disabled = _groupMemberPicker.Disabled;
        _groupTransferButton!.Disabled = _groupMemberPicker.Disabled;
        // Whenever a result is present, every redraw writes it here, replacing the text that
        // TrySendGroupAction set.
        if (groups.LastActionResult is { } result)
            _groupFeedback!.Text = result.Code == GroupResultCode.Accepted ? $"{result.Action}: confermato dal server" : $"{result.Action}: {result.Code}";
    }
}
