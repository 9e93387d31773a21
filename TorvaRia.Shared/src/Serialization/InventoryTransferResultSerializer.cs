/*
 * Encodes and decodes the fixed 7-byte inventory transfer result: a type byte, a little-endian
 * 32-bit request id at offsets 1–4, an accepted flag at 5 and a reject reason at 6. Serialize
 * throws ArgumentException on an invalid packet, while TryDeserialize returns false, and both use
 * the same IsValid rule.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;
namespace TorvaRia.Shared.Serialization{public static class InventoryTransferResultSerializer{public const int PacketSize=7;public static byte[] Serialize(InventoryTransferResultPacket packet){if(packet.Header.Type != PacketType.InventoryTransferResult||!IsValid(packet.Accepted,packet.RejectReason))throw new ArgumentException("InventoryTransferResult non valido.",nameof(packet));var r=new byte[PacketSize];r[0]=(byte)PacketType.InventoryTransferResult;BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(1,4),packet.RequestId);r[5]=packet.Accepted?(byte)1:(byte)0;r[6]=(byte)packet.RejectReason;return r;}
/// <summary>
/// The type is checked through PacketHeaderSerializer, and the flag byte must be exactly 0 or 1
/// before the reason is read.
/// </summary>
public static bool TryDeserialize(ReadOnlySpan<byte>data,out InventoryTransferResultPacket packet){packet=default;if(data.Length!=PacketSize||!PacketHeaderSerializer.TryDeserialize(data,out var h)||h.Type!=PacketType.InventoryTransferResult||data[5]>1)return false;var a=data[5]==1;var reason=(InventoryTransferRejectReason)data[6];if(!IsValid(a,reason))return false;packet=new InventoryTransferResultPacket(BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1,4)),a,reason);return true;}
/// <summary>
/// An accepted result must carry None. A rejected one needs a defined reason other than None, so
/// accepted=true with any reason is refused.
/// </summary>
static bool IsValid(bool accepted,InventoryTransferRejectReason reason)=>accepted?reason==InventoryTransferRejectReason.None:reason!=InventoryTransferRejectReason.None&&Enum.IsDefined(reason);}}
