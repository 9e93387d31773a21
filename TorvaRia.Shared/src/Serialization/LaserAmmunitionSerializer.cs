/*
 * Converts laser ammunition selection requests and ammunition state updates to and from byte
 * arrays. A selection is two bytes, the packet type then the ammunition type. A state adds a
 * little-endian 32-bit remaining count, an unsigned 64-bit next-ready tick and a reason byte. An
 * ammunition type counts as valid only when LaserAmmunitionRules.TryGet succeeds for it, in both
 * directions.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class LaserAmmunitionSerializer
{
    /// <summary>
    /// The packet type byte plus the ammunition type byte give 2.
    /// </summary>
    public const int SelectRequestSize=2;
    /// <summary>
    /// Layout is 1 type, 1 ammunition, 4 remaining, 8 tick and 1 reason byte, which gives 15.
    /// </summary>
    public const int StateSize=15;

    public static byte[] Serialize(LaserAmmunitionSelectRequestPacket packet)
    {
        if(packet.Header.Type!=PacketType.LaserAmmunitionSelectRequest||
           !LaserAmmunitionRules.TryGet(packet.Type,out _))
        {
            throw new ArgumentException("LaserAmmunitionSelectRequest non valido.",nameof(packet));
        }

        // A collection expression builds the two-byte array directly.
        return[(byte)PacketType.LaserAmmunitionSelectRequest,(byte)packet.Type];
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data,
        out LaserAmmunitionSelectRequestPacket packet)
    {
        packet=default;
        // The length, the leading byte and a known ammunition type must all hold before a packet
        // is produced.
        if(data.Length!=SelectRequestSize||data[0]!=(byte)PacketType.LaserAmmunitionSelectRequest||
           !LaserAmmunitionRules.TryGet((LaserAmmunitionType)data[1],out _))
        {
            return false;
        }

        packet=new LaserAmmunitionSelectRequestPacket((LaserAmmunitionType)data[1]);
        return true;
    }

    public static byte[] Serialize(LaserAmmunitionStatePacket packet)
    {
        if(packet.Header.Type!=PacketType.LaserAmmunitionState||
           !LaserAmmunitionRules.TryGet(packet.Type,out _)||
           packet.RemainingAmmunition<0||
           !Enum.IsDefined(packet.Reason))
        {
            throw new ArgumentException("LaserAmmunitionState non valido.",nameof(packet));
        }

        var result=new byte[StateSize];
        result[0]=(byte)PacketType.LaserAmmunitionState;
        result[1]=(byte)packet.Type;
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(2,4),
            packet.RemainingAmmunition);
        // The tick is unsigned and carries no range check, so any value round-trips.
        BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(6,8),packet.NextReadyTick);
        result[14]=(byte)packet.Reason;
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data,
        out LaserAmmunitionStatePacket packet)
    {
        packet=default;
        // The ammunition type is checked before any multi-byte field is read.
        if(data.Length!=StateSize||data[0]!=(byte)PacketType.LaserAmmunitionState||
           !LaserAmmunitionRules.TryGet((LaserAmmunitionType)data[1],out _))
        {
            return false;
        }

        var remaining=BinaryPrimitives.ReadInt32LittleEndian(data.Slice(2,4));
        // The remaining count must not be negative, and the reason byte must name a defined
        // LaserAmmunitionStateReason.
        if(remaining<0||!Enum.IsDefined((LaserAmmunitionStateReason)data[14]))
        {
            return false;
        }

        packet=new LaserAmmunitionStatePacket((LaserAmmunitionType)data[1],remaining,
            BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(6,8)),
            (LaserAmmunitionStateReason)data[14]);
        return true;
    }
}
