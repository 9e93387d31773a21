/*
 * Packs a kill reward into 30 bytes: a type byte, three little-endian 64-bit amounts (credits,
 * vanadium cents, experience) at offsets 1, 9 and 17, a 32-bit honor value at 25 and an own-kill
 * flag at 29. Serialize and TryDeserialize both apply IsValid.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;
namespace TorvaRia.Shared.Serialization{public static class KillRewardSerializer{public const int PacketSize=30;
public static byte[] Serialize(KillRewardPacket packet){if(!IsValid(packet))throw new ArgumentException("KillReward non valido.",nameof(packet));var r=new byte[PacketSize];r[0]=(byte)PacketType.KillReward;BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(1,8),packet.Credits);BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(9,8),packet.VanadiumCents);BinaryPrimitives.WriteInt64LittleEndian(r.AsSpan(17,8),packet.Experience);BinaryPrimitives.WriteInt32LittleEndian(r.AsSpan(25,4),packet.Honor);r[29]=packet.OwnKill?(byte)1:(byte)0;return r;}
/// <summary>
/// The flag byte must be 0 or 1. All amounts are decoded before the shared validation.
/// </summary>
public static bool TryDeserialize(ReadOnlySpan<byte>data,out KillRewardPacket packet){packet=default;if(data.Length!=PacketSize||data[0]!=(byte)PacketType.KillReward||data[29]>1)return false;var q=new KillRewardPacket(BinaryPrimitives.ReadInt64LittleEndian(data.Slice(1,8)),BinaryPrimitives.ReadInt64LittleEndian(data.Slice(9,8)),BinaryPrimitives.ReadInt64LittleEndian(data.Slice(17,8)),BinaryPrimitives.ReadInt32LittleEndian(data.Slice(25,4)),data[29]==1);if(!IsValid(q))return false;packet=q;return true;}
/// <summary>
/// Each amount must lie between zero and its KillRewardWire maximum. The packet is also refused
/// when IsEmpty reports true.
/// </summary>
static bool IsValid(KillRewardPacket p)=>p.Credits>=0&&p.Credits<=KillRewardWire.MaximumCredits&&p.VanadiumCents>=0&&p.VanadiumCents<=KillRewardWire.MaximumVanadiumCents&&p.Experience>=0&&p.Experience<=KillRewardWire.MaximumExperience&&p.Honor>=0&&p.Honor<=KillRewardWire.MaximumHonor&&!p.IsEmpty;}}
