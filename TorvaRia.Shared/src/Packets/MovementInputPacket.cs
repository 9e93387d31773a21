/*
 * Mutable packet carrying one input step as three signed-byte axes, each from -128 to 127, tagged
 * with an input sequence number and a movement epoch.
 */
namespace TorvaRia.Shared.Packets;

public struct MovementInputPacket
{
    public ulong MovementContextEpoch { get; set; }
    public PacketHeader Header { get; set; }
    public uint InputSequence { get; set; }
    public sbyte MoveX { get; set; }
    public sbyte MoveY { get; set; }
    public sbyte MoveZ { get; set; }

    /// <summary>
    /// Epoch defaults to 1 here; a default struct value skips this constructor and leaves the epoch
    /// at 0.
    /// </summary>
    public MovementInputPacket(uint inputSequence, sbyte moveX, sbyte moveY, sbyte moveZ, ulong movementContextEpoch = 1)
    {
        Header = new PacketHeader(PacketType.MovementInput);
        InputSequence = inputSequence;
        MoveX = moveX;
        MoveY = moveY;
        MoveZ = moveZ;
        MovementContextEpoch = movementContextEpoch;
    }
}
