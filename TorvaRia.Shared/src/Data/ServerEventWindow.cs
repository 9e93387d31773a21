using System;

namespace TorvaRia.Shared.Data;

/// <summary>
/// One concrete active window of a server event schedule.
/// </summary>
public readonly record struct ServerEventWindow(
    long ScheduleId,
    string EventId,
    DateTimeOffset Start,
    DateTimeOffset End)
{
    /// <summary>Whether <paramref name="instant" /> falls inside the half-open
    /// <c>[Start, End)</c> window.</summary>
    public bool Contains(DateTimeOffset instant) => instant >= Start && instant < End;
}
