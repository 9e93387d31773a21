/*
 * Converts the spaceball match state to and from a fixed 21-byte little-endian layout. The layout
 * is a type byte, three score bytes, the ball NPC entity id, ball X and Z floats, a pushing
 * faction byte, and two 16-bit counters for seconds to restart and seconds left. Serialize throws
 * ArgumentException and TryDeserialize returns false when IsValid rejects the packet.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class SpaceballStateSerializer
{
    public const int Size = 21;

    public static byte[] Serialize(SpaceballStatePacket packet)
    {
        if (!IsValid(packet))
        {
            throw new ArgumentException("SpaceballState non valido.", nameof(packet));
        }

        var data = new byte[Size];
        data[0] = (byte)PacketType.SpaceballState;
        data[1] = packet.ScoreOne;
        data[2] = packet.ScoreTwo;
        data[3] = packet.ScoreThree;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4, 4), packet.BallNpcEntityId);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(8, 4), packet.BallX);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(12, 4), packet.BallZ);
        data[16] = (byte)packet.Pushing;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(17, 2), packet.SecondsToRestart);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(19, 2), packet.SecondsLeft);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out SpaceballStatePacket packet)
    {
        packet = default;
        if (data.Length != Size || data[0] != (byte)PacketType.SpaceballState)
        {
            return false;
        }

        // The packet is first built from the raw bytes, including an unchecked faction cast, and
        // is then validated as a whole.
        var decoded = new SpaceballStatePacket(
            data[1],
            data[2],
            data[3],
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(4, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(8, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(12, 4)),
            (FactionId)data[16],
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(17, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(19, 2)));
        if (!IsValid(decoded))
        {
            return false;
        }

        packet = decoded;
        return true;
    }

    /// <summary>
    /// Also requires a non-zero ball NPC entity id.
    /// </summary>
    private static bool IsValid(SpaceballStatePacket packet)
    {
        // X must lie in -14500..14500 and Z in -10500..10500, and non-finite values fail. Pushing
        // is compared by enum order, so any faction value up to Three passes. Scores and seconds
        // left may take any value.
        var fieldValid = packet.BallNpcEntityId != 0
            && float.IsFinite(packet.BallX)
            && float.IsFinite(packet.BallZ)
            && packet.BallX is >= SectorGeometry.SimulationMinimumX and <= SectorGeometry.SimulationMaximumX
            && packet.BallZ is >= SectorGeometry.SimulationMinimumZ and <= SectorGeometry.SimulationMaximumZ
            && packet.Pushing <= FactionId.Three;
        // A running restart countdown requires that no faction is pushing. SecondsToRestart 5
        // passes with Pushing None and fails with any other faction, while a zero countdown allows
        // any faction up to Three.
        return fieldValid && (packet.SecondsToRestart == 0
            || packet.Pushing == FactionId.None);
    }
}
