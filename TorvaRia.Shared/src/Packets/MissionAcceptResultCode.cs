/*
 * Lists byte results for accepting a mission, with Accepted as zero.
 */
namespace TorvaRia.Shared.Packets;

public enum MissionAcceptResultCode : byte
{
    Accepted = 0,
    AlreadyActive = 1,
    AlreadyCompleted = 2,
    Unavailable = 3,
    ServerError = 4,
}
