/*
 * Declares byte event phases and types, plus caps on entry count and on seconds.
 */
namespace TorvaRia.Shared.Packets;

public enum ServerEventPhase : byte
{
    Upcoming = 1,
    Active = 2,
}

public enum ServerEventType : byte
{
    Invasion = 1,
    FactionBoss = 2,
    Spaceball = 3,
}

public static class ServerEventsWire
{
    public const int MaximumEntries = 16;
    /// <summary>
    /// 691200 seconds is eight days of 86400 seconds, and MaximumActiveSeconds is one such day.
    /// </summary>
    public const int MaximumUpcomingSeconds = 691200;
    public const int MaximumActiveSeconds = 86400;
}
