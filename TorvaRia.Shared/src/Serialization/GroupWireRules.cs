using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GroupWireRules
{
    public const int MaximumMembers = 5;

    /// <summary>
    /// The range check depends on the GroupAction values from Invite to TransferLeadership being
    /// contiguous.
    /// </summary>
    public static bool IsValidAction(GroupAction action) =>
        action >= GroupAction.Invite && action <= GroupAction.TransferLeadership;

    /// <summary>
    /// Invite, Remove and TransferLeadership need a nonzero target, and Accept, Decline and Leave
    /// need 0. Any other action fails.
    /// </summary>
    public static bool IsValidActionTarget(GroupAction action, uint targetId) =>
        action is GroupAction.Invite or GroupAction.Remove
            or GroupAction.TransferLeadership
            ? targetId != 0
            : action is GroupAction.Accept or GroupAction.Decline or GroupAction.Leave &&
              targetId == 0;

    /// <summary>
    /// Only an upper bound is checked; codes beyond it fail until this bound moves.
    /// </summary>
    public static bool IsValidResultCode(GroupResultCode code) =>
        code <= GroupResultCode.RateLimited;
}
