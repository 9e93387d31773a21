using System;
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>
/// One visible server event timer.
/// </summary>
public readonly record struct ServerEventTimer(
    ServerEventDefinition Event,
    ServerEventPhase Phase,
    int SecondsLeft);

/// <summary>
/// Server event timers learned from the server, anchored to the local frame clock.
/// The packet carries seconds remaining; <see cref="Visible"/> counts them down locally so
/// the list stays current between updates.
/// </summary>
public sealed class ClientServerEventState
{
    private readonly List<(ServerEventDefinition Event, ServerEventPhase Phase, double EndsAtSeconds)> _entries = new();

    public uint Version { get; private set; }

    /// <summary>Replaces the known events from one packet. Unknown network ids are ignored.</summary>
    public void Apply(ServerEventsStatePacket packet, double nowSeconds)
    {
        // Ids that were running are collected before clearing, because only a change to running
        // should announce.
        var previouslyRunning = new HashSet<byte>();
        foreach ((ServerEventDefinition Event, ServerEventPhase Phase, double EndsAtSeconds) entry in _entries)
        {
            if (entry.Phase == ServerEventPhase.Active)
            {
                previouslyRunning.Add(entry.Event.NetworkId);
            }
        }

        _entries.Clear();
        bool started = false;
        foreach (ServerEventEntry entry in packet.Entries)
        {
            if (EventCatalog.TryGet(entry.NetworkId, out ServerEventDefinition definition))
            {
                // Remaining seconds become an absolute end on the local clock. For example, now
                // 100 and Seconds 90 give 190.
                _entries.Add((definition, entry.Phase, nowSeconds + entry.Seconds));
                started |= entry.Phase == ServerEventPhase.Active && !previouslyRunning.Contains(entry.NetworkId);
            }
        }
        // Only a genuine announcement (it was not running in the previous packet), and not the first
        // packet received.
        if (started && Version > 0)
        {
            NetworkClient.Sound("world/event_announce");
        }
        Version++;
    }

    /// <summary>
    /// Running events before upcoming ones, each group soonest first.
    /// </summary>
    public List<ServerEventTimer> Visible(double nowSeconds)
    {
        var list = new List<ServerEventTimer>();
        foreach ((ServerEventDefinition Event, ServerEventPhase Phase, double EndsAtSeconds) in _entries)
        {
            // Rounded up, so 0.3 s shows as 1 and the value never goes below 0.
            int secondsLeft = Math.Max(0, (int)Math.Ceiling(EndsAtSeconds - nowSeconds));
            // A running event stays until it reaches zero. An upcoming one appears only within
            // PreviewMinutes × 60 seconds of its change.
            bool visible = Phase == ServerEventPhase.Active
                ? secondsLeft > 0
                : secondsLeft <= EventCatalog.PreviewMinutes * 60;
            if (visible)
            {
                list.Add(new ServerEventTimer(Event, Phase, secondsLeft));
            }
        }
        // Phases sort by descending enum value, so running-first order depends on Active having
        // the larger value.
        list.Sort((a, b) => a.Phase == b.Phase
            ? a.SecondsLeft.CompareTo(b.SecondsLeft)
            : b.Phase.CompareTo(a.Phase));
        return list;
    }

    public void Reset()
    {
        _entries.Clear();
        // Version keeps counting, so the first packet after a reset can still announce events that
        // are already running.
        Version++;
    }
}
