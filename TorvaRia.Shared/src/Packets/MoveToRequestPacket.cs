/*
 * Packet asking to move toward a point on the X/Z plane, with no Y value; the constructor stamps
 * the MoveToRequest header type and defaults the movement epoch to 1.
 */
namespace TorvaRia.Shared.Packets;

public struct MoveToRequestPacket
{
    public ulong MovementContextEpoch { get; set; }
    public PacketHeader Header { get; set; }
    public uint InputSequence { get; set; }
    public float DestinationX { get; set; }
    public float DestinationZ { get; set; }

    public MoveToRequestPacket(uint inputSequence, float destinationX, float destinationZ, ulong movementContextEpoch = 1)
    {
        Header = new PacketHeader(PacketType.MoveToRequest);
        InputSequence = inputSequence;
        DestinationX = destinationX;
        DestinationZ = destinationZ;
        MovementContextEpoch = movementContextEpoch;
    }
}
