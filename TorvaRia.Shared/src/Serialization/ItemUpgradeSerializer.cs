/*
 * Encodes item upgrade requests as 25 bytes (type, 16-byte Guid, little-endian 64-bit module id)
 * and results as 28 bytes. A result appends an accepted flag at 25, a reject reason at 26 and the
 * upgrade level at 27. Serialize throws ArgumentException on a wrong header type or invalid
 * fields. TryDeserialize instead returns false after checking the length and leading type byte.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;
namespace TorvaRia.Shared.Serialization{public static class ItemUpgradeSerializer{public const int RequestSize=25;public const int ResultSize=28;public static byte[] Serialize(ItemUpgradeRequestPacket packet){if(packet.Header.Type!=PacketType.ItemUpgradeRequest||packet.RequestId==Guid.Empty||packet.ModuleId<=0)throw new ArgumentException("ItemUpgradeRequest non valida.",nameof(packet));var r=new byte[RequestSize];r[0]=(byte)PacketType.ItemUpgradeRequest;packet.RequestId.TryWriteBytes(r.AsSpan(1,16));BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(17,8),packet.ModuleId);return r;}
/// <summary>
/// A request needs a non-empty Guid and a module id above zero, the same rule Serialize enforces.
/// </summary>
public static bool TryDeserialize(ReadOnlySpan<byte>data,out ItemUpgradeRequestPacket packet){packet=default;if(data.Length!=RequestSize||data[0]!=(byte)PacketType.ItemUpgradeRequest)return false;var id=new Guid(data.Slice(1,16));var moduleId=BinaryPrimitives.ReadInt64LittleEndian(data.Slice(17,8));if(id==Guid.Empty||moduleId<=0)return false;packet=new ItemUpgradeRequestPacket(id,moduleId);return true;}
/// <summary>
/// The result reuses the request layout for its first 25 bytes.
/// </summary>
public static byte[] Serialize(ItemUpgradeResultPacket packet){if(packet.Header.Type!=PacketType.ItemUpgradeResult||!IsValid(packet))throw new ArgumentException("ItemUpgradeResult non valido.",nameof(packet));var r=new byte[ResultSize];r[0]=(byte)PacketType.ItemUpgradeResult;packet.RequestId.TryWriteBytes(r.AsSpan(1,16));BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(17,8),packet.ModuleId);r[25]=packet.Accepted?(byte)1:(byte)0;r[26]=(byte)packet.RejectReason;r[27]=packet.UpgradeLevel;return r;}
/// <summary>
/// data[25] above 1 is rejected rather than read as true.
/// </summary>
public static bool TryDeserialize(ReadOnlySpan<byte>data,out ItemUpgradeResultPacket packet){packet=default;if(data.Length!=ResultSize||data[0]!=(byte)PacketType.ItemUpgradeResult||data[25]>1)return false;var p=new ItemUpgradeResultPacket(new Guid(data.Slice(1,16)),BinaryPrimitives.ReadInt64LittleEndian(data.Slice(17,8)),data[25]==1,(ItemCraftRejectReason)data[26],data[27]);if(!IsValid(p))return false;packet=p;return true;}
/// <summary>
/// The module id must be positive whatever the outcome. Accepted results need reason None and a
/// level from 2 through 16, while rejected ones need a non-None reason and level 0, so a rejection
/// with level 3 fails.
/// </summary>
static bool IsValid(ItemUpgradeResultPacket packet){if(packet.RequestId==Guid.Empty||packet.ModuleId<=0||!Enum.IsDefined(packet.RejectReason))return false;if(!packet.Accepted)return packet.RejectReason!=ItemCraftRejectReason.None&&packet.UpgradeLevel==0;return packet.RejectReason==ItemCraftRejectReason.None&&packet.UpgradeLevel>=2&&packet.UpgradeLevel<=16;}}}
