/*
 * Holds one schedule row of a server event as an immutable value type. Each positional parameter
 * is re-declared as an init-only property, so with-expressions can copy a row with single fields
 * changed.
 */
using System;

namespace TorvaRia.Shared.Data;

/// <summary>
/// One row of a server event's schedule. Pure data.
/// </summary>
public readonly record struct ServerEventSchedule(
    long ScheduleId,
    string EventId,
    ServerEventScheduleKind Kind,
    DayOfWeek Weekday,
    TimeOnly LocalTime,
    DateTimeOffset StartsAt,
    int DurationMinutes,
    bool Enabled)
{
    public long ScheduleId { get; init; } = ScheduleId;
    public string EventId { get; init; } = EventId;
    public ServerEventScheduleKind Kind { get; init; } = Kind;
    public DayOfWeek Weekday { get; init; } = Weekday;
    public TimeOnly LocalTime { get; init; } = LocalTime;
    public DateTimeOffset StartsAt { get; init; } = StartsAt;
    /// <summary>
    /// Minutes of activity; nothing here checks the range, so zero or negative values pass through.
    /// </summary>
    public int DurationMinutes { get; init; } = DurationMinutes;
    public bool Enabled { get; init; } = Enabled;
}
