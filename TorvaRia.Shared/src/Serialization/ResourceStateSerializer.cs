/*
 * Converts a resource's state to and from a 20-byte frame: the type byte, the entity id as a
 * little-endian uint32 at offsets 1 to 4, sector and resource type bytes at 5 and 6, the X, Y and
 * Z position as little-endian floats at 7, 11 and 15, and an availability flag at 19. Serialize
 * and TryDeserialize both apply IsValid, so the same sector, type and position rules bind sender
 * and receiver.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ResourceStateSerializer
{
    public const int PacketSize = 20;

    public static byte[] Serialize(ResourceStatePacket packet)
    {
        if (packet.Header.Type != PacketType.ResourceState || !IsValid(packet))
            throw new ArgumentException("ResourceState non valido.", nameof(packet));

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.ResourceState;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.ResourceEntityId);
        // Sector and resource type each take one byte; IsValid has already limited them to known
        // sectors and three types.
        data[5] = (byte)packet.SectorId;
        data[6] = (byte)packet.ResourceType;
        // Y is still written even though IsValid lets only 0 through, which keeps Z and the flag
        // at offsets 15 and 19.
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(7, 4), packet.Position.X);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(11, 4), packet.Position.Y);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(15, 4), packet.Position.Z);
        data[19] = packet.IsAvailable ? (byte)1 : (byte)0;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ResourceStatePacket packet)
    {
        packet = default;
        // A flag byte above 1 fails here, while the sector, type and float checks wait for IsValid
        // after the values are decoded.
        if (data.Length != PacketSize || (PacketType)data[0] != PacketType.ResourceState ||
            data[19] > 1)
            return false;

        var result = new ResourceStatePacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            (SectorId)data[5],
            (ResourceType)data[6],
            new Vector3(
                BinaryPrimitives.ReadSingleLittleEndian(data.Slice(7, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(data.Slice(11, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(data.Slice(15, 4))),
            data[19] == 1);
        if (!IsValid(result)) return false;

        packet = result;
        return true;
    }

    /// <summary>
    /// Resources lie on the Y = 0 plane, so any other Y fails, and NaN or infinite X and Z fail
    /// too. Only known sectors and the Ferrite, Silicium and Cobalt types pass.
    /// </summary>
    private static bool IsValid(ResourceStatePacket packet) =>
        packet.ResourceEntityId != 0 && SectorTopology.IsKnown(packet.SectorId) &&
        packet.ResourceType is ResourceType.Ferrite or ResourceType.Silicium or ResourceType.Cobalt &&
        float.IsFinite(packet.Position.X) && packet.Position.Y == 0f &&
        float.IsFinite(packet.Position.Z);
}
