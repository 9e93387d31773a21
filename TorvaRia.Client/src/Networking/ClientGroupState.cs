using System;
using System.Collections.Generic;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>
/// Player-group membership snapshot selected by the local client.
/// </summary>
public sealed class ClientGroupState
{
    private uint[] _memberIds = Array.Empty<uint>();
    private IReadOnlyList<uint> _members = Array.Empty<uint>();

    /// <summary>Current group identifier, or zero when the local pilot has no group.</summary>
    public uint GroupId { get; private set; }

    /// <summary>Current group leader. The server always promotes a new leader before removing one.</summary>
    public uint LeaderPlayerEntityId { get; private set; }

    /// <summary>Server-sorted group members.</summary>
    public IReadOnlyList<uint> MemberPlayerEntityIds => _members;

    /// <summary>Whether the local pilot currently belongs to a group.</summary>
    public bool HasGroup => GroupId != 0;

    /// <summary>Pending invitation to show while the local pilot has no group.</summary>
    public GroupInvitationPacket? PendingInvitation { get; private set; }

    /// <summary>Most recent server validation result.</summary>
    public GroupActionResultPacket? LastActionResult { get; private set; }

    /// <summary>Monotonic state version used to invalidate layout and input hit testing.</summary>
    public uint Version { get; private set; }

    /// <summary>
    /// Stores a server snapshot. A successful snapshot clears stale invitations because
    /// the local pilot is now a group member.
    /// </summary>
    public bool ApplyState(GroupStatePacket packet, uint localPlayerEntityId)
    {
        // && binds tighter than ||. A snapshot is rejected when there is no local id, or when it
        // names a group that does not list the local pilot. An ungrouped snapshot (GroupId 0)
        // passes.
        if (localPlayerEntityId == 0 ||
            packet.GroupId != 0 && Array.IndexOf(packet.MemberPlayerEntityIds, localPlayerEntityId) < 0)
        {
            return false;
        }

        GroupId = packet.GroupId;
        LeaderPlayerEntityId = packet.LeaderPlayerEntityId;
        // Copied so later writes to the packet's array cannot change the exposed member list.
        _memberIds = (uint[])packet.MemberPlayerEntityIds.Clone();
        _members = Array.AsReadOnly(_memberIds);
        if (HasGroup)
        {
            // An ungrouped snapshot keeps any pending invitation.
            PendingInvitation = null;
        }

        Version++;
        return true;
    }

    /// <summary>Stores an incoming invitation only while the local pilot is ungrouped.</summary>
    public void ApplyInvitation(GroupInvitationPacket packet)
    {
        // An invitation with GroupId 0, or one arriving while grouped, clears the pending
        // invitation rather than being ignored.
        PendingInvitation = packet.GroupId != 0 && !HasGroup ? packet : null;
        Version++;
    }

    /// <summary>Stores the latest server validation result.</summary>
    public void ApplyResult(GroupActionResultPacket packet)
    {
        LastActionResult = packet;
        Version++;
    }

    /// <summary>Clears state, used when the client returns to login.</summary>
    public void Reset()
    {
        GroupId = 0;
        LeaderPlayerEntityId = 0;
        _memberIds = Array.Empty<uint>();
        _members = Array.Empty<uint>();
        PendingInvitation = null;
        LastActionResult = null;
        Version++;
    }
}
