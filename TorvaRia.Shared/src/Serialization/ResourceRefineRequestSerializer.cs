/*
 * Converts a refine request to and from an 18-byte frame: the type byte, a 16-byte Guid request id
 * at offsets 1 to 16 and the recipe byte at 17. Serialize throws, and TryDeserialize returns
 * false, for an empty Guid or for a recipe that ResourceRefineRecipe does not define.
 */
using System;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ResourceRefineRequestSerializer
{
    public const int PacketSize = 18;

    public static byte[] Serialize(ResourceRefineRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.ResourceRefineRequest ||
            packet.RequestId == Guid.Empty || !Enum.IsDefined(packet.Recipe))
            throw new ArgumentException("ResourceRefineRequest non valida.", nameof(packet));

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.ResourceRefineRequest;
        // TryWriteBytes writes the same byte layout that the Guid(ReadOnlySpan<byte>) constructor
        // reads in TryDeserialize, so the id round-trips unchanged.
        packet.RequestId.TryWriteBytes(data.AsSpan(1, 16));
        data[17] = (byte)packet.Recipe;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data,
        out ResourceRefineRequestPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || (PacketType)data[0] != PacketType.ResourceRefineRequest)
            return false;

        var requestId = new Guid(data.Slice(1, 16));
        var recipe = (ResourceRefineRecipe)data[17];
        // The recipe byte is cast before it is checked, so Enum.IsDefined is what stops undefined
        // values from reaching the packet.
        if (requestId == Guid.Empty || !Enum.IsDefined(recipe)) return false;
        packet = new ResourceRefineRequestPacket(requestId, recipe);
        return true;
    }
}
