/*
 * Defines byte codes for group requests, their results and the kind of target a request names.
 */
namespace TorvaRia.Shared.Packets;

/// <summary>
/// No member is 0, so default(GroupAction) matches no named action.
/// </summary>
public enum GroupAction : byte
{
    Invite = 1,
    Accept = 2,
    Decline = 3,
    Leave = 4,
    Remove = 5,
    TransferLeadership = 6,
}

public enum GroupResultCode : byte
{
    Accepted = 0,
    Rejected = 1,
    InvalidTarget = 2,
    NotAuthorized = 3,
    FactionMismatch = 4,
    GroupFull = 5,
    InvitationUnavailable = 6,
    RateLimited = 7,
}

public enum GroupTargetKind : byte { None = 0, Player = 1, Npc = 2 }
