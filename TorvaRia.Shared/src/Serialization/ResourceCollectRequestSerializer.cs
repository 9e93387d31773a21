/*
 * Converts a resource collect request to and from a fixed 9-byte frame: a type byte, then the
 * request id and the resource entity id as little-endian uint32 values at offsets 1 and 5.
 * Serialize throws on a wrong header type or a zero id, and TryDeserialize returns false for the
 * same cases, so both sides refuse the same input.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ResourceCollectRequestSerializer
{
    public const int PacketSize = 9;

    public static byte[] Serialize(ResourceCollectRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.ResourceCollectRequest ||
            packet.RequestId == 0 || packet.ResourceEntityId == 0)
            throw new ArgumentException("ResourceCollectRequest non valido.", nameof(packet));

        // The frame has no length prefix, so a receiver can tell this packet only by its type byte
        // and its exact size.
        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.ResourceCollectRequest;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.RequestId);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(5, 4), packet.ResourceEntityId);
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ResourceCollectRequestPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize ||
            (PacketType)data[0] != PacketType.ResourceCollectRequest)
            return false;

        var requestId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        var resourceEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, 4));
        // Zero stands for no id on both paths, so a frame of the right length and type still fails
        // if either id is zero.
        if (requestId == 0 || resourceEntityId == 0) return false;

        packet = new ResourceCollectRequestPacket(requestId, resourceEntityId);
        return true;
    }
}
