/*
 * Encodes laser ammunition purchase requests and results. A request is 22 bytes: type, 16-byte
 * request Guid, ammunition type byte and a little-endian 32-bit quantity. A result is 32 bytes
 * carrying the same Guid and ammunition type, a code byte, a 64-bit credits value, a 32-bit
 * remaining count and a trailing zero byte. Serialize throws ArgumentException when a rule fails,
 * and TryDeserialize returns false under the same rules.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class LaserPurchaseSerializer
{
    /// <summary>
    /// Layout is 1 type, 16 Guid, 1 ammunition and 4 quantity bytes, which gives 22.
    /// </summary>
    public const int RequestSize=22;
    /// <summary>
    /// Layout is 1 type, 16 Guid, 1 ammunition, 1 code, 8 credits, 4 remaining and 1 zero byte,
    /// which gives 32.
    /// </summary>
    public const int ResultSize=32;

    public static byte[] Serialize(LaserPurchaseRequestPacket packet)
    {
        // The quantity must be at least 1. An empty Guid or an ammunition type unknown to
        // LaserAmmunitionRules is also rejected.
        if(packet.Header.Type!=PacketType.LaserPurchaseRequest||
           packet.RequestId==Guid.Empty||
           !LaserAmmunitionRules.TryGet(packet.Type,out _)||
           packet.Quantity<=0)
        {
            throw new ArgumentException("LaserPurchaseRequest non valida.",nameof(packet));
        }

        var result=new byte[RequestSize];
        result[0]=(byte)PacketType.LaserPurchaseRequest;
        packet.RequestId.TryWriteBytes(result.AsSpan(1,16));
        result[17]=(byte)packet.Type;
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(18,4),packet.Quantity);
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data,
        out LaserPurchaseRequestPacket packet)
    {
        packet=default;
        // The single-byte checks run before the Guid and quantity are decoded.
        if(data.Length!=RequestSize||data[0]!=(byte)PacketType.LaserPurchaseRequest||
           !LaserAmmunitionRules.TryGet((LaserAmmunitionType)data[17],out _))
        {
            return false;
        }

        var requestId=new Guid(data.Slice(1,16));
        var quantity=BinaryPrimitives.ReadInt32LittleEndian(data.Slice(18,4));
        // A quantity of zero or below is rejected, matching Serialize.
        if(requestId==Guid.Empty||quantity<=0)return false;
        packet=new LaserPurchaseRequestPacket(requestId,(LaserAmmunitionType)data[17],
            quantity);
        return true;
    }

    public static byte[] Serialize(LaserPurchaseResultPacket packet)
    {
        // Credits and remaining ammunition may be zero but not negative. The code must be a
        // defined LaserPurchaseCode.
        if(packet.Header.Type!=PacketType.LaserPurchaseResult||
           packet.RequestId==Guid.Empty||
           !LaserAmmunitionRules.TryGet(packet.Type,out _)||
           !Enum.IsDefined(packet.Code)||
           packet.Credits<0||
           packet.RemainingAmmunition<0)
        {
            throw new ArgumentException("LaserPurchaseResult non valido.",nameof(packet));
        }

        var result=new byte[ResultSize];
        result[0]=(byte)PacketType.LaserPurchaseResult;
        packet.RequestId.TryWriteBytes(result.AsSpan(1,16));
        result[17]=(byte)packet.Type;
        result[18]=(byte)packet.Code;
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(19,8),packet.Credits);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(27,4),
            packet.RemainingAmmunition);
        // The last byte is always written as zero, and TryDeserialize refuses any buffer where it
        // is not.
        result[31]=0;
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data,
        out LaserPurchaseResultPacket packet)
    {
        packet=default;
        // A nonzero final byte or an undefined purchase code fails here, before the Guid and
        // amounts are read.
        if(data.Length!=ResultSize||data[0]!=(byte)PacketType.LaserPurchaseResult||
           !LaserAmmunitionRules.TryGet((LaserAmmunitionType)data[17],out _)||
           data[31]!=0||
           !Enum.IsDefined((LaserPurchaseCode)data[18]))
        {
            return false;
        }

        var requestId=new Guid(data.Slice(1,16));
        var credits=BinaryPrimitives.ReadInt64LittleEndian(data.Slice(19,8));
        var remaining=BinaryPrimitives.ReadInt32LittleEndian(data.Slice(27,4));
        // These checks repeat the Serialize rules, so any buffer this method accepts re-serializes
        // without throwing.
        if(requestId==Guid.Empty||credits<0||remaining<0)return false;
        packet=new LaserPurchaseResultPacket(requestId,(LaserAmmunitionType)data[17],
            (LaserPurchaseCode)data[18],credits,remaining);
        return true;
    }
}
