/*
 * Converts item sale requests and results to and from fixed-size byte arrays whose first byte is
 * the packet type. A request carries a 16-byte Guid and a little-endian 64-bit module id. A result
 * adds a code byte, a refund and a Solaris amount. Serialize throws ArgumentException for packets
 * that fail validation, while TryDeserialize rebuilds the packet and returns false on the same
 * failures, so both directions enforce identical rules.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;
public static class ItemSaleSerializer
{
    /// <summary>
    /// Layout is 1 type byte, 16 Guid bytes and 8 module id bytes, which gives 25.
    /// </summary>
    public const int RequestSize=25;
    /// <summary>
    /// The 25 request bytes plus 1 code byte, 8 refund bytes and 8 Solaris bytes give 42.
    /// </summary>
    public const int ResultSize=42;
    public static byte[] Serialize(ItemSaleRequestPacket packet)
    {
        if(!ValidRequest(packet.RequestId,packet.ModuleId))throw new ArgumentException("ItemSaleRequest non valida.",nameof(packet));
        var result=new byte[RequestSize];result[0]=(byte)PacketType.ItemSaleRequest;
        // The Guid occupies offsets 1–16 and the module id follows at 17.
        packet.RequestId.TryWriteBytes(result.AsSpan(1,16));
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(17,8),packet.ModuleId);
        return result;
    }
    public static bool TryDeserialize(ReadOnlySpan<byte>data,out ItemSaleRequestPacket packet)
    {
        packet=default;if(data.Length!=RequestSize||data[0]!=(byte)PacketType.ItemSaleRequest)return false;
        // The Guid and module id are decoded before validation, so an empty id or a module id of
        // zero or below fails here.
        var id=new Guid(data.Slice(1,16));var moduleId=BinaryPrimitives.ReadInt64LittleEndian(data.Slice(17,8));
        if(!ValidRequest(id,moduleId))return false;packet=new(id,moduleId);return true;
    }
    public static byte[] Serialize(ItemSaleResultPacket packet)
    {
        if(!ValidResult(packet))throw new ArgumentException("ItemSaleResult non valido.",nameof(packet));
        var result=new byte[ResultSize];result[0]=(byte)PacketType.ItemSaleResult;
        packet.RequestId.TryWriteBytes(result.AsSpan(1,16));
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(17,8),packet.ModuleId);
        result[25]=(byte)packet.Code;
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(26,8),packet.Refund);
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(34,8),packet.Solaris);
        return result;
    }
    public static bool TryDeserialize(ReadOnlySpan<byte>data,out ItemSaleResultPacket packet)
    {
        packet=default;if(data.Length!=ResultSize||data[0]!=(byte)PacketType.ItemSaleResult)return false;
        // All fields are decoded first and the whole packet is then validated. An undefined code
        // byte is rejected by ValidResult rather than by the length check.
        var result=new ItemSaleResultPacket(new Guid(data.Slice(1,16)),BinaryPrimitives.ReadInt64LittleEndian(data.Slice(17,8)),(ItemSaleCode)data[25],BinaryPrimitives.ReadInt64LittleEndian(data.Slice(26,8)),BinaryPrimitives.ReadInt64LittleEndian(data.Slice(34,8)));
        if(!ValidResult(result))return false;packet=result;return true;
    }
    static bool ValidRequest(Guid requestId,long moduleId)=>requestId!=Guid.Empty&&moduleId>0;
    /// <summary>
    /// Refund must be positive only when the code is Accepted and exactly zero otherwise, so a
    /// rejected sale with Refund 5 fails. Solaris may be zero but not negative.
    /// </summary>
    static bool ValidResult(ItemSaleResultPacket packet)=>packet.RequestId!=Guid.Empty&&packet.ModuleId>0&&Enum.IsDefined(packet.Code)&&packet.Solaris>=0&&(packet.Code==ItemSaleCode.Accepted?packet.Refund>0:packet.Refund==0);
}
