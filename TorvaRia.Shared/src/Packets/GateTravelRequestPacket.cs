/*
 * Asks to travel through one gate, identified only by GateId; the constructor sets the header
 * type.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace TorvaRia.Shared.Packets;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly struct GateTravelRequestPacket
{
    public PacketHeader Header { get; }
    public GateId GateId { get; }

    public GateTravelRequestPacket(GateId gateId)
    {
        Header = new PacketHeader(PacketType.GateTravelRequest);
        GateId = gateId;
    }
}
