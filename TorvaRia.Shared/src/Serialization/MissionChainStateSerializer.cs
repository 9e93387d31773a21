/*
 * Encodes the mission chain state as 5 bytes: type code, chain id, step, and a little-endian
 * ushort progress. Whether a state is allowed is decided entirely by
 * MissionChainCatalog.IsValidState, on both write and read.
 */
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using System.Buffers.Binary;

namespace TorvaRia.Shared.Serialization;

/// <summary>
/// Serializzatore binario del ramo autoritativo autenticato delle missioni concatenate.
/// </summary>
public static class MissionChainStateSerializer
{
    public const int PacketSize = sizeof(byte) + sizeof(byte) + sizeof(byte) + sizeof(ushort);

    public static byte[] Serialize(MissionChainStatePacket packet)
    {
        // This method checks only the chain state, not the packet header. The type byte is always
        // written from the constant below.
        if (!MissionChainCatalog.IsValidState(packet.ChainId, packet.Step, packet.Progress))
            throw new ArgumentException("MissionChainState non valido.", nameof(packet));
        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.MissionChainState;
        data[1] = packet.ChainId;
        data[2] = packet.Step;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(3, sizeof(ushort)), packet.Progress);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MissionChainStatePacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.MissionChainState)
            return false;
        // Progress is decoded before validation because IsValidState judges the chain id, step and
        // progress together.
        ushort progress = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(3, sizeof(ushort)));
        if (!MissionChainCatalog.IsValidState(data[1], data[2], progress))
            return false;
        packet = new MissionChainStatePacket(data[1], data[2], progress);
        return true;
    }
}
