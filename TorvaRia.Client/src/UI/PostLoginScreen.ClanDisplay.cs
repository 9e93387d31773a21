/*
 * RenderClanUi rebuilds the whole clan panel from a ClientClanState and the local username. It
 * first chooses the visible view: the choice, join or create steps without a clan, or the
 * management view with one. It then refills the pending list, the proposal picker and the member
 * picker, keeping earlier selections by matching values. Finally it enables each action button
 * from the local player's role, the selections and the input fields. _clanSelectableMembers is
 * filled in the same order as the member picker's items.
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
    internal void RenderClanUi(ClientClanState clans, string username)
    {
        // A clan with ClanId 0 counts as no clan here. Create and Apply instead need
        // OwnClan present with ClanId 0, so a null OwnClan leaves both disabled.
        var hasOwn = clans.OwnClan is { ClanId: not 0 };
        // Having a clan resets the path, so the view without a clan opens at the choice step if
        // the clan is later left.
        if (hasOwn) _clanPath = ClanPath.Choice;
        _clanOwnLabel.Text = hasOwn ? $"{clans.OwnClan!.Value.Name} [{clans.OwnClan.Value.Tag}]".ToUpperInvariant() : "CLAN";
        _clanChoice.Visible = !hasOwn && _clanPath == ClanPath.Choice;
        _clanJoin.Visible = !hasOwn && _clanPath == ClanPath.Join;
        _clanCreate.Visible = !hasOwn && _clanPath == ClanPath.Create;
        _clanManage.Visible = hasOwn;
        _clanPendingBox.Visible = clans.Pending.Count > 0;
        // Invitation and withdraw buttons appear only without a clan, and approve and reject only
        // with one.
        foreach (var action in new[] { ClanAction.AcceptInvitation, ClanAction.DeclineInvitation, ClanAction.WithdrawApplication })
            _clanActionButtons[action].Visible = !hasOwn;
        foreach (var action in new[] { ClanAction.ApproveApplication, ClanAction.RejectApplication })
            _clanActionButtons[action].Visible = hasOwn;

        var members = new StringBuilder();
        if (clans.OwnClan is { } own)
        {
            foreach (var member in own.Members)
                members.AppendLine($"{member.Username} · {ClanRoleText(member.Role)}");
        }
        _clanMembers.Text = members.Length > 0 ? members.ToString() : "Nessun membro";

        var viewed = clans.ViewedClan;
        _clanViewed.Text = viewed is { ClanId: not 0 }
            ? $"{viewed.Value.Name} [{viewed.Value.Tag}] · {viewed.Value.Members.Count} membri"
            : "Scrivi il tag di un clan e premi CERCA.";
        var pending = new StringBuilder();
        foreach (var item in clans.Pending)
            pending.AppendLine(ClanPendingText(item));
        _clanPending.Text = pending.ToString();
        // The selection is read before Clear and restored by equality. For example, with pending
        // [A, B] and B selected, a refresh with [X, B] selects index 1. If B is gone, index 0 is
        // selected.
        var selectedProposal = GetSelectedClanProposal();
        _clanProposalPicker.Clear();
        var selectedIndex = 0;
        for (var index = 0; index < clans.Pending.Count; index++)
        {
            var item = clans.Pending[index];
            _clanProposalPicker.AddItem(ClanPendingText(item));
            if (selectedProposal.HasValue && selectedProposal.Value == item)
                selectedIndex = index;
        }
        if (clans.Pending.Count > 0)
            _clanProposalPicker.Select(selectedIndex);

        // The member selection is kept by a case-insensitive username match.
        var selectedUsername = GetSelectedClanMember()?.Username ?? "";
        _clanMemberPicker.Clear();
        _clanSelectableMembers.Clear();
        var selectedMemberIndex = 0;
        ClanMemberRole? ownRole = null;
        if (clans.OwnClan is { ClanId: not 0 } ownClanForMembers)
        {
            foreach (var member in ownClanForMembers.Members)
            {
                // The local player is left out of the picker, and their role is captured. If the
                // username is not found, ownRole stays null and no manager or founder action is
                // enabled.
                if (string.Equals(member.Username, username, System.StringComparison.OrdinalIgnoreCase))
                {
                    ownRole = member.Role;
                    continue;
                }
                if (string.Equals(member.Username, selectedUsername, System.StringComparison.OrdinalIgnoreCase))
                    selectedMemberIndex = _clanSelectableMembers.Count;
                _clanSelectableMembers.Add(member);
                _clanMemberPicker.AddItem($"{member.Username} · {ClanRoleText(member.Role)}");
            }
        }
        if (_clanSelectableMembers.Count > 0)
            _clanMemberPicker.Select(selectedMemberIndex);
        var inClan = clans.OwnClan is { ClanId: not 0 };
        var founder = ownRole == ClanMemberRole.Leader;
        var manager = founder || ownRole == ClanMemberRole.Officer;
        var withoutClan = clans.OwnClan is { ClanId: 0 };
        var hasName = ClanWireRules.IsValidName(_clanNameInput.Text.Trim());
        var hasTag = ClanWireRules.IsValidTag(_clanTagInput.Text.Trim());
        var hasUsername = ClanWireRules.IsValidUsername(_clanTargetUsername.Text.Trim());
        var selected = GetSelectedClanProposal();
        var selectedMember = GetSelectedClanMember();
        SetClanActionEnabled(ClanAction.Create, withoutClan && hasName && hasTag);
        SetClanActionEnabled(ClanAction.Apply, withoutClan && viewed is { ClanId: not 0 });
        SetClanActionEnabled(ClanAction.AcceptInvitation,
            !inClan && selected is { Kind: ClanPendingKind.Invitation });
        SetClanActionEnabled(ClanAction.DeclineInvitation,
            selected is { Kind: ClanPendingKind.Invitation });
        SetClanActionEnabled(ClanAction.WithdrawApplication,
            selected is { Kind: ClanPendingKind.OwnApplication });
        SetClanActionEnabled(ClanAction.ApproveApplication,
            manager && selected is { Kind: ClanPendingKind.Application } && selected.Value.ClanId == clans.OwnClan?.ClanId);
        SetClanActionEnabled(ClanAction.RejectApplication,
            manager && selected is { Kind: ClanPendingKind.Application } && selected.Value.ClanId == clans.OwnClan?.ClanId);
        // Inviting needs a clan with fewer than 50 members.
        SetClanActionEnabled(ClanAction.Invite,
            manager && clans.OwnClan is { Members.Count: < 50 } && hasUsername);
        SetClanActionEnabled(ClanAction.RevokeInvitation, manager && hasUsername);
        // The leader can never be targeted. The leader may kick officers and members, while an
        // officer may kick only plain members.
        var targetManageable = selectedMember is { Role: not ClanMemberRole.Leader };
        SetClanActionEnabled(ClanAction.Kick,
            targetManageable && (founder || (ownRole == ClanMemberRole.Officer && selectedMember!.Value.Role == ClanMemberRole.Member)));
        SetClanActionEnabled(ClanAction.PromoteOfficer, founder && targetManageable && selectedMember!.Value.Role == ClanMemberRole.Member);
        SetClanActionEnabled(ClanAction.DemoteOfficer, founder && targetManageable && selectedMember!.Value.Role == ClanMemberRole.Officer);
        SetClanActionEnabled(ClanAction.TransferLeadership, founder && targetManageable);
        // The leader may leave only as the sole member.
        SetClanActionEnabled(ClanAction.Leave, inClan && (!founder || clans.OwnClan?.Members.Count == 1));
        SetClanActionEnabled(ClanAction.Disband, founder);

        // Feedback changes only when a result exists, so the previous text otherwise stays.
        if (clans.LastResult is { } result)
            _clanFeedback.Text = ClanResultText(result);
    }

    private void SetClanActionEnabled(ClanAction action, bool enabled) => _clanActionButtons[action].Disabled = !enabled;
}
