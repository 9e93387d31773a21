using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>Cached live faction-boss presentation state; network-owned events remain authoritative.</summary>
public sealed class ClientFactionBossState
{
    private readonly Dictionary<SectorId, FactionBossStatePacket> _sectors = new();

    public uint Version { get; private set; }

    public void Apply(FactionBossStatePacket packet)
    {
        bool cached = _sectors.TryGetValue(
            packet.Sector, out var previous);
        // The cached packet is the cue transition authority. Arrival plays
        // its cue only at the Running state transition; defeat plays only
        // when a cached Running state changes to Killed.
        if (packet.Phase == FactionBossPhase.Running
            && (!cached || previous.Phase != FactionBossPhase.Running))
            NetworkClient.Sound("world/boss_arrive");
        else if (cached
                 && previous.Phase == FactionBossPhase.Running
                 && packet.Phase == FactionBossPhase.Killed)
            NetworkClient.Sound("music/stinger_victory");
        // Stored after the cue check, which must compare against the previous phase.
        _sectors[packet.Sector] = packet;
        Version++;
    }

    public bool TryGet(SectorId sector, out FactionBossStatePacket packet) =>
        _sectors.TryGetValue(sector, out packet);

    public void RetainActive(ServerEventsStatePacket events)
    {
        var active = new HashSet<byte>();
        foreach (ServerEventEntry entry in events.Entries)
            if (entry.Phase == ServerEventPhase.Active)
                active.Add(entry.NetworkId);
        var stale = new List<SectorId>();
        foreach (var (sector, packet) in _sectors)
            if (!active.Contains(packet.EventNetworkId)) stale.Add(sector);
        foreach (var sector in stale)
            _sectors.Remove(sector);
        // Version changes only when something was actually removed.
        if (stale.Count > 0)
            Version++;
    }

    public void Reset()
    {
        _sectors.Clear();
        Version++;
    }
}
