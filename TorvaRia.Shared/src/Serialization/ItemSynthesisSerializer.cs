/*
 * Serializes item synthesis requests as 18 bytes (type, 16-byte Guid, recipe byte) and results as
 * 28 bytes. A result adds an accepted flag at 18, a reject reason at 19 and a little-endian 64-bit
 * module id at 20. Each Serialize checks the header type and field rules and throws
 * ArgumentException on failure. Each TryDeserialize checks the length and the leading type byte,
 * then applies the same rules and returns false.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;
namespace TorvaRia.Shared.Serialization{public static class ItemSynthesisSerializer{public const int RequestSize=18;public const int ResultSize=28;public static byte[] Serialize(ItemSynthesisRequestPacket packet){if(packet.Header.Type!=PacketType.ItemSynthesisRequest||packet.RequestId==Guid.Empty||!Enum.IsDefined(packet.Recipe))throw new ArgumentException("ItemSynthesisRequest non valida.",nameof(packet));var r=new byte[RequestSize];r[0]=(byte)PacketType.ItemSynthesisRequest;packet.RequestId.TryWriteBytes(r.AsSpan(1,16));r[17]=(byte)packet.Recipe;return r;}
/// <summary>
/// An empty Guid, or a recipe byte that has no defined ItemSynthesisRecipe value, makes the request
/// invalid.
/// </summary>
public static bool TryDeserialize(ReadOnlySpan<byte>data,out ItemSynthesisRequestPacket packet){packet=default;if(data.Length!=RequestSize||data[0]!=(byte)PacketType.ItemSynthesisRequest)return false;var id=new Guid(data.Slice(1,16));var recipe=(ItemSynthesisRecipe)data[17];if(id==Guid.Empty||!Enum.IsDefined(recipe))return false;packet=new ItemSynthesisRequestPacket(id,recipe);return true;}
/// <summary>
/// The recipe is echoed at offset 17 so the result layout mirrors the request up to that point.
/// </summary>
public static byte[] Serialize(ItemSynthesisResultPacket packet){if(packet.Header.Type!=PacketType.ItemSynthesisResult||!IsValid(packet))throw new ArgumentException("ItemSynthesisResult non valido.",nameof(packet));var r=new byte[ResultSize];r[0]=(byte)PacketType.ItemSynthesisResult;packet.RequestId.TryWriteBytes(r.AsSpan(1,16));r[17]=(byte)packet.Recipe;r[18]=packet.Accepted?(byte)1:(byte)0;r[19]=(byte)packet.RejectReason;BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(20,8),packet.ModuleId);return r;}
/// <summary>
/// A flag byte above 1 is refused before the packet is built. All other fields go through IsValid.
/// </summary>
public static bool TryDeserialize(ReadOnlySpan<byte>data,out ItemSynthesisResultPacket packet){packet=default;if(data.Length!=ResultSize||data[0]!=(byte)PacketType.ItemSynthesisResult||data[18]>1)return false;var p=new ItemSynthesisResultPacket(new Guid(data.Slice(1,16)),(ItemSynthesisRecipe)data[17],data[18]==1,(ItemCraftRejectReason)data[19],BinaryPrimitives.ReadInt64LittleEndian(data.Slice(20,8)));if(!IsValid(p))return false;packet=p;return true;}
/// <summary>
/// The accepted flag ties the fields together. Accepted requires reason None and a positive module
/// id, while rejected requires another defined reason and module id 0.
/// </summary>
static bool IsValid(ItemSynthesisResultPacket packet)=>packet.RequestId!=Guid.Empty&&Enum.IsDefined(packet.Recipe)&&Enum.IsDefined(packet.RejectReason)&&(packet.Accepted?packet.RejectReason==ItemCraftRejectReason.None&&packet.ModuleId>0:packet.RejectReason!=ItemCraftRejectReason.None&&packet.ModuleId==0);}}
