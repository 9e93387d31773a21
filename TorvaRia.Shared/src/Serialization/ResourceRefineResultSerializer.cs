/*
 * Converts a refine result to and from a 20-byte frame: the type byte, the Guid request id at
 * offsets 1 to 16, the recipe at 17, an accepted flag at 18 and a reject reason at 19. Both
 * directions go through IsValid, which keeps the sender's and the receiver's rules the same.
 */
using System;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ResourceRefineResultSerializer
{
    public const int PacketSize = 20;

    public static byte[] Serialize(ResourceRefineResultPacket packet)
    {
        if (packet.Header.Type != PacketType.ResourceRefineResult || !IsValid(packet))
            throw new ArgumentException("ResourceRefineResult non valido.", nameof(packet));

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.ResourceRefineResult;
        packet.RequestId.TryWriteBytes(data.AsSpan(1, 16));
        data[17] = (byte)packet.Recipe;
        data[18] = packet.Accepted ? (byte)1 : (byte)0;
        data[19] = (byte)packet.RejectReason;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data,
        out ResourceRefineResultPacket packet)
    {
        packet = default;
        // A flag byte other than 0 or 1 is refused before the packet is built, so it is never read
        // as a plain rejection.
        if (data.Length != PacketSize || (PacketType)data[0] != PacketType.ResourceRefineResult ||
            data[18] > 1)
            return false;

        var result = new ResourceRefineResultPacket(
            new Guid(data.Slice(1, 16)), (ResourceRefineRecipe)data[17], data[18] == 1,
            (ResourceRefineRejectReason)data[19]);
        if (!IsValid(result)) return false;
        packet = result;
        return true;
    }

    /// <summary>
    /// Requires a non-empty id and a defined recipe; an accepted result must carry None and a
    /// rejected one one of the four listed reasons, so a rejection with InsufficientMaterials
    /// passes while a rejection with None fails.
    /// </summary>
    private static bool IsValid(ResourceRefineResultPacket packet) =>
        packet.RequestId != Guid.Empty && Enum.IsDefined(packet.Recipe) &&
        (packet.Accepted
            ? packet.RejectReason == ResourceRefineRejectReason.None
            : packet.RejectReason is ResourceRefineRejectReason.InvalidRequest or
                ResourceRefineRejectReason.InsufficientMaterials or
                ResourceRefineRejectReason.ShipUnavailable or
                ResourceRefineRejectReason.ServerError);
}
