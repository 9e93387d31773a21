/*
 * Caches the player's own clan, another viewed clan, the last action result, and a pending-entry
 * list. Pending entries arrive as a reset, entries, then an end packet sharing one revision; only
 * the matching end publishes them, so readers never see a partial list. Revision zero means no
 * staging is open.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>Cached private clan/roster state plus one coherent pending snapshot.</summary>
public sealed class ClientClanState
{
    private readonly List<ClanPendingEntryPacket> _staging = new();
    private uint _stagingRevision;
    private uint _committedRevision;

    public ClanStatePacket? OwnClan { get; private set; }
    public ClanStatePacket? ViewedClan { get; private set; }
    public IReadOnlyList<ClanPendingEntryPacket> Pending { get; private set; } =
        Array.Empty<ClanPendingEntryPacket>();
    public ClanActionResultPacket? LastResult { get; private set; }
    public uint Version { get; private set; }

    public void ApplyState(ClanStatePacket packet, string username)
    {
        // ToArray copies the members, so later changes to the packet's collection do not reach the
        // cache.
        ClanStatePacket detached = packet with
        {
            Members = Array.AsReadOnly(packet.Members.ToArray()),
        };
        // Clan id 0, or a member whose name matches case-insensitively, goes to OwnClan; any other
        // clan is ViewedClan.
        if (packet.ClanId == 0 || packet.Members.Any(member =>
                string.Equals(member.Username, username, StringComparison.OrdinalIgnoreCase)))
            OwnClan = detached;
        else
            ViewedClan = detached;
        Version++;
    }

    public void ApplyResult(ClanActionResultPacket result)
    {
        LastResult = result;
        Version++;
    }

    public void BeginPending(ClanPendingResetPacket reset)
    {
        // Wrap-aware check: committed 5 ignores reset 5 and accepts 6; committed 0xFFFFFFFF
        // accepts reset 1, since the difference is 2.
        if (_committedRevision != 0
            && unchecked((int)(reset.Revision - _committedRevision)) <= 0)
            return;
        _stagingRevision = reset.Revision;
        _staging.Clear();
    }

    public void AddPending(ClanPendingEntryPacket entry)
    {
        // Entries are dropped when no staging is open, the revision differs, or 150 are already
        // staged.
        if (_stagingRevision == 0 || entry.Revision != _stagingRevision || _staging.Count >= 150)
            return;
        _staging.Add(entry);
    }

    public void EndPending(ClanPendingEndPacket end)
    {
        // An end for any other revision leaves the staged entries waiting.
        if (_stagingRevision == 0 || end.Revision != _stagingRevision)
            return;
        Pending = Array.AsReadOnly(_staging.ToArray());
        _committedRevision = end.Revision;
        _stagingRevision = 0;
        _staging.Clear();
        Version++;
    }

    public void Reset()
    {
        OwnClan = null;
        ViewedClan = null;
        Pending = Array.Empty<ClanPendingEntryPacket>();
        LastResult = null;
        _stagingRevision = 0;
        _committedRevision = 0;
        _staging.Clear();
        Version++;
    }
}
