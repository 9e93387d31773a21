/*
 * Declares the byte-backed enumerations carried in packets for chat, clans, factions, CPU
 * activation, world entry, connection and pickup rejections, economy, auctions, faction bosses and
 * combat, plus the drop pickup radius. Members without an explicit value continue from the
 * previous one, so ClanAction.WithdrawApplication is 3 and QueryClanByTag is 18. Inserting or
 * reordering a member shifts the values that follow it on the wire.
 */
namespace TorvaRia.Shared.Packets;

public enum ChatChannel : byte { Global = 1, Faction = 2, Sector = 3, System = 4 }
public enum ClanAction : byte { Create = 1, Apply = 2, WithdrawApplication, Invite, AcceptInvitation, DeclineInvitation,
    ApproveApplication, RejectApplication, RevokeInvitation, Leave, Kick, PromoteOfficer, DemoteOfficer,
    TransferLeadership, Disband, QueryClan, QueryMyState, QueryClanByTag }
public enum ClanMemberRole : byte { Member = 1, Officer, Leader }
public enum ClanPendingKind : byte { Invitation = 1, Application, OwnApplication }
public enum ClanResultCode : byte { Accepted = 1, InvalidRequest, NotAllowed, NotFound, AlreadyMember,
    NameOrTagTaken, Full, AlreadyPending, NoPendingRequest, RateLimited, ServerError }
public enum CpuActivateCode : byte { Accepted = 0, NotEquipped, InCombat, NotAllowedHere, AlreadyActive,
    NotAvailable, ServerError }
/// <summary>
/// None is 0, the default value of the enum.
/// </summary>
public enum FactionId : byte { None, One, Two, Three }
public enum FactionChoiceStatus : byte { Unchosen, Chosen, InvalidRequest, AlreadyChosen, ServerError }
public enum EnterWorldRejectReason : byte { None, NotAuthenticated, AlreadyInWorld,
    WorldUnavailable, ServerError, FactionRequired }
public enum ConnectionRejectReason : byte { None = 0, ProtocolMismatch = 1, ServerFull = 2, ServerUnavailable = 3 }
public enum DropPickupRejectReason : byte { None = 0, InvalidRequest = 1, NotAvailable = 2, WarehouseFull = 3,
    ServerError = 4, CargoFull = 5, Interrupted = 6, MissingKey = 7 }
public static class DropPickupRules
{
    public const float PickupRadius = 245f;
    /// <summary>
    /// Defined as PickupRadius, so changing the pickup radius also changes the resource collection
    /// radius.
    /// </summary>
    public const float ResourceCollectionRadius = PickupRadius;
}
public enum EconomyAction : byte { Query = 1, SelectShip = 3 }
public enum EconomyResultCode : byte { Accepted = 0, AlreadyOwned, InsufficientCredits, NotOwned, NotAvailable, ServerError }
public enum FactionBossPhase : byte { Running = 1, Killed = 2, Escaped = 3 }
public enum AbilityTargetKind : byte { None = 0, Player = 1, Npc = 2 }
public enum AuctionAction : byte { Query = 1, Bid = 2 }
public enum AuctionResultCode : byte { Accepted = 0, AlreadyApplied, TooLow, InsufficientCredits,
    WarehouseFull, NotCurrent, NotAuthenticated, MustLeaveWorld, ServerError }
public enum CombatShotOutcome : byte { Normal = 0, Critical = 1, Miss = 2 }
public enum CombatFireAction : byte { Start = 1, Stop = 2 }
