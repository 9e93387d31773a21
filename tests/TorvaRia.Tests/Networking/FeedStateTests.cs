/*
 * Feeds hand-built server packets into the client's event, invasion, radiation and group states
 * with explicit times, and checks what each keeps for display. Event packets first go through the
 * serializer, so the states see what a decoded frame holds.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Xunit;

namespace TorvaRia.Tests.Networking;

// What the client keeps from the server's feeds (paths that play no cue: cues need the engine).
public class FeedStateTests
{
    // Running events first, upcoming ones only inside the preview; an ended invasion leaves.
    [Fact]
    public void ServerEventsShowRunningFirstAndEndedInvasionsLeave()
    {
        // Round-trips the entries through the serializer and falls back to default if the frame
        // does not read back.
        static ServerEventsStatePacket Events(params ServerEventEntry[] entries) =>
            ServerEventsSerializer.TryDeserialize(ServerEventsSerializer.Serialize(new(entries)), out var read) ? read : default;
        // Event 3 starts one second after the preview window, so only event 4 joins running event
        // 1 in Visible, with the running event listed first.
        var running = Events(new(4, ServerEventPhase.Upcoming, 600), new(3, ServerEventPhase.Upcoming, EventCatalog.PreviewMinutes * 60 + 1),
            new(1, ServerEventPhase.Active, 1200));
        var events = new ClientServerEventState();
        events.Apply(running, 100);
        Assert.Equal([(1, 1200), (4, 600)], events.Visible(100).Select(t => ((int)t.Event.NetworkId, t.SecondsLeft)));

        var invasions = new ClientInvasionState();
        invasions.Apply(new InvasionStatePacket(1, SectorId.S1_3, InvasionPhase.Running, 1, 5, 4, 2, 0, 900, 0, 0), 100);
        invasions.RetainActive(running);
        // The invasion is kept while its event 1 runs, and at 102 its age is 2, counted from the
        // apply at 100.
        Assert.True(invasions.TryGet(SectorId.S1_3, 102, out _, out var age) && age == 2);
        // Once event 1 is only upcoming, RetainActive drops the invasion.
        invasions.RetainActive(Events(new ServerEventEntry(1, ServerEventPhase.Upcoming, 600)));
        Assert.False(invasions.TryGet(SectorId.S1_3, 102, out _, out _));
    }

    // The pulse is timed from arrival, pulses count while inside, leaving clears it.
    [Fact]
    public void RadiationTimesThePulseFromArrivalAndEndsOnLeaving()
    {
        var inside = new RadiationStatePacket(7, true, 1500, 2000, 250f, 10);
        var radiation = new ClientRadiationState();
        radiation.Apply(inside, 10);
        radiation.Apply(inside, 12);
        // Two applies count two pulses. The next pulse is timed from the latest arrival at 12, not
        // the first at 10, and is 0.5 s away at 13.
        Assert.Equal((2UL, 0.5), (radiation.PulsesReceived, radiation.SecondsToNextPulse(13)));
        // A packet saying the ship is outside clears the state: it shows no radiation and no
        // countdown.
        radiation.Apply(new RadiationStatePacket(7, false, 0, 0, 0f, 11), 14);
        Assert.Equal((false, 0.0), (radiation.InRadiation, radiation.SecondsToNextPulse(14)));
    }

    // A snapshot must list the pilot; pings fade after 6 s; only the sharer clears the target.
    [Fact]
    public void GroupSnapshotListsThePilotAndMarkersFadeOrClearByTheirSharer()
    {
        var state = new GroupStatePacket(9, 1, [1, 2]);
        var group = new ClientGroupState();
        // The snapshot lists entities 1 and 2, so it is refused for pilot 3 and accepted for pilot
        // 2, with 1 as leader.
        Assert.False(group.ApplyState(state, 3));
        Assert.True(group.ApplyState(state, 2) && group.LeaderPlayerEntityId == 1);

        var markers = new ClientGroupMarkers();
        // A ping at 1000 is still active at 6999 and gone at 7000, a 6 s lifetime.
        markers.ApplyPing(new GroupPingPacket(1, SectorId.S1_1, 100, -50), 1000);
        Assert.Single(markers.ActivePings(SectorId.S1_1, 6999));
        Assert.Empty(markers.ActivePings(SectorId.S1_1, 7000));
        markers.ApplyTarget(new GroupTargetPacket(1, SectorId.S1_1, GroupTargetKind.Npc, 77), 1000);
        // Pilot 2's None target does not clear the target pilot 1 shared; only dropping pilot 1
        // through KeepOnly clears it.
        markers.ApplyTarget(new GroupTargetPacket(2, SectorId.S1_1, GroupTargetKind.None, 0), 1100);
        Assert.True(markers.TryGetTarget(SectorId.S1_1, 1200, out _));
        markers.KeepOnly([2]);
        Assert.False(markers.TryGetTarget(SectorId.S1_1, 1200, out _));
    }
}
