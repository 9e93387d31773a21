using System;
using System.Collections.Generic;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>
/// The recipient-authorised invasion status for the sectors currently known by the client.
/// </summary>
public sealed class ClientInvasionState
{
    private readonly Dictionary<SectorId, (InvasionStatePacket Packet, double ReceivedSeconds)> _sectors = new();

    /// <summary>Monotonic state version used to invalidate rendered invasion text.</summary>
    public uint Version { get; private set; }

    /// <summary>Stores a server-selected invasion message.</summary>
    public void Apply(InvasionStatePacket packet, double nowSeconds)
    {
        // Cues play only when compared with an earlier packet for the same sector. The first
        // packet for a sector is silent.
        if (_sectors.TryGetValue(packet.Sector, out var previous))
        {
            // The branches are exclusive, so a packet gives at most one cue. A wave increase while
            // active takes precedence over the victory check.
            if (packet.Phase == InvasionPhase.Running && packet.Wave > previous.Packet.Wave)
            {
                NetworkClient.Sound("world/invasion_wave");
            }
            else if (previous.Packet.Phase == InvasionPhase.Running && packet.Phase == InvasionPhase.Won)
            {
                NetworkClient.Sound("music/stinger_victory");
            }
        }

        // Always overwrites and resets the reception time, even when the packet is unchanged.
        _sectors[packet.Sector] = (packet, nowSeconds);
        Version++;
    }

    /// <summary>Returns visible invasion information and its local reception age.</summary>
    public bool TryGet(SectorId sector, double nowSeconds, out InvasionStatePacket packet, out double ageSeconds)
    {
        if (_sectors.TryGetValue(sector, out var stored))
        {
            packet = stored.Packet;
            ageSeconds = nowSeconds - stored.ReceivedSeconds;
            return true;
        }

        packet = default;
        ageSeconds = 0;
        return false;
    }

    /// <summary>Removes invasion lines that are no longer present in the received event summary.</summary>
    public void RetainActive(ServerEventsStatePacket events)
    {
        // Only active events count, so a sector whose event has ended or is absent from the
        // summary is dropped.
        var active = new HashSet<byte>();
        foreach (ServerEventEntry entry in events.Entries)
        {
            if (entry.Phase == ServerEventPhase.Active)
            {
                active.Add(entry.NetworkId);
            }
        }

        // Sectors are collected first because the dictionary cannot be modified while it is
        // enumerated.
        List<SectorId>? remove = null;
        foreach ((SectorId sector, var stored) in _sectors)
        {
            if (!active.Contains(stored.Packet.EventNetworkId))
            {
                (remove ??= new List<SectorId>()).Add(sector);
            }
        }

        if (remove is not null)
        {
            foreach (SectorId sector in remove)
            {
                _sectors.Remove(sector);
            }

            // Version changes only when something was removed.
            Version++;
        }
    }

    /// <summary>Clears invasion state, used when the client returns to login.</summary>
    public void Reset()
    {
        _sectors.Clear();
        Version++;
    }
}
