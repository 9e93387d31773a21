/*
 * Reports a gate travel outcome: gate, sector, acceptance with a reject reason, server tick and
 * position. It is packed with one-byte alignment, and the constructor fixes the header type.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace TorvaRia.Shared.Packets;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly struct GateTravelResultPacket
{
    public PacketHeader Header { get; }
    public GateId GateId { get; }
    public SectorId SectorId { get; }
    public bool Accepted { get; }
    public GateTravelRejectReason RejectReason { get; }
    public ulong ServerTick { get; }
    public Vector3 Position { get; }

    public GateTravelResultPacket(
        GateId gateId,
        SectorId sectorId,
        bool accepted,
        GateTravelRejectReason rejectReason,
        ulong serverTick,
        Vector3 position)
    {
        // Only a default-constructed instance lacks this header type.
        Header = new PacketHeader(PacketType.GateTravelResult);
        GateId = gateId;
        SectorId = sectorId;
        Accepted = accepted;
        RejectReason = rejectReason;
        ServerTick = serverTick;
        Position = position;
    }
}
