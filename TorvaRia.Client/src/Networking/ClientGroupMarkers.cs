using System.Collections.Generic;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;

namespace TorvaRia.Client.Networking;

/// <summary>
/// Time-limited social map markers received from other group members.
/// </summary>
public sealed class ClientGroupMarkers
{
    private readonly Dictionary<uint, Ping> _pings = new();
    private GroupTargetPacket? _target;
    private ulong _targetReceivedMilliseconds;

    /// <summary>A ping and the client time it was received.</summary>
    public readonly record struct Ping(GroupPingPacket Packet, ulong ReceivedMilliseconds);

    /// <summary>Stores the newest ping from a sharer, replacing that sharer's previous ping.</summary>
    public void ApplyPing(GroupPingPacket packet, ulong nowMilliseconds)
    {
        // Keyed by sender, so one ping per member. A newer ping replaces the old one even when it
        // is for another sector.
        _pings[packet.SenderPlayerEntityId] = new Ping(packet, nowMilliseconds);
    }

    /// <summary>Stores or clears the current shared group target.</summary>
    public void ApplyTarget(GroupTargetPacket packet, ulong nowMilliseconds)
    {
        if (packet.Kind == GroupTargetKind.None)
        {
            // A clear removes the target only when it comes from the member who shared it. A clear
            // from anyone else is ignored.
            if (_target is { } current && current.SharerPlayerEntityId == packet.SharerPlayerEntityId)
            {
                _target = null;
            }

            return;
        }

        _target = packet;
        _targetReceivedMilliseconds = nowMilliseconds;
    }

    /// <summary>Returns currently visible pings for the supplied sector.</summary>
    public IEnumerable<(GroupPingPacket Packet, ulong AgeMilliseconds)> ActivePings(SectorId sector, ulong nowMilliseconds)
    {
        foreach (Ping ping in _pings.Values)
        {
            // Unsigned subtraction: if now is earlier than the receive time, age wraps to a huge
            // value and the ping is hidden. Pings show for under 6000 ms.
            ulong age = nowMilliseconds - ping.ReceivedMilliseconds;
            if (ping.Packet.SectorId == sector && age < GroupMarkerRules.PingDurationMilliseconds)
            {
                yield return (ping.Packet, age);
            }
        }
    }

    /// <summary>Returns the current shared target when it is still visible in the supplied sector.</summary>
    public bool TryGetTarget(SectorId sector, ulong nowMilliseconds, out GroupTargetPacket target)
    {
        // The target shows for under 60000 ms, with the same wraparound. An expired target is only
        // hidden here, not removed.
        if (_target is { } current && current.SectorId == sector &&
            nowMilliseconds - _targetReceivedMilliseconds < GroupMarkerRules.TargetLifetimeMilliseconds)
        {
            target = current;
            return true;
        }

        target = default;
        return false;
    }

    /// <summary>Removes inactive or departed sharer markers.</summary>
    public void KeepOnly(IReadOnlyList<uint> members)
    {
        // Ids are collected first because removing from a Dictionary while enumerating its keys
        // throws.
        List<uint>? stale = null;
        foreach (uint id in _pings.Keys)
        {
            if (!Contains(members, id))
            {
                (stale ??= new List<uint>()).Add(id);
            }
        }

        if (stale is not null)
        {
            foreach (uint id in stale)
            {
                _pings.Remove(id);
            }
        }

        // The target goes when its sharer is no longer listed, even if it has not expired.
        if (_target is { } target && !Contains(members, target.SharerPlayerEntityId))
        {
            _target = null;
        }
    }

    /// <summary>Clears all markers.</summary>
    public void Reset()
    {
        _pings.Clear();
        _target = null;
    }

    private static bool Contains(IReadOnlyList<uint> members, uint id)
    {
        for (int i = 0; i < members.Count; i++)
        {
            if (members[i] == id) return true;
        }

        return false;
    }
}
