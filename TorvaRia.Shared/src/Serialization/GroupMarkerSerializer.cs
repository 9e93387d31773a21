/*
 * Holds the validation rules for group map pings and shared targets, and converts four packet
 * kinds to and from fixed-size little-endian frames. Each Serialize overload throws
 * ArgumentException when its record breaks the rules. Each TryDeserialize overload is picked by
 * the type of its out parameter; it checks the exact size and the leading type byte, then reruns
 * the same rules on the decoded values. Sector ids travel as one byte and must be known to
 * SectorTopology.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GroupMarkerRules
{
    /// <summary>
    /// These values are in milliseconds: 6000 is six seconds and 60 * 1000 is one minute.
    /// </summary>
    public const int PingDurationMilliseconds = 6000;
    public const int TargetLifetimeMilliseconds = 60 * 1000;
    public const int MinimumPingIntervalMilliseconds = 1000;
    public const int MinimumTargetIntervalMilliseconds = 500;

    /// <summary>
    /// IsFinite rejects NaN and both infinities. Each axis is then bounded inclusively by the
    /// SectorGeometry simulation limits, so a point exactly on an edge passes.
    /// </summary>
    public static bool IsValidPoint(float x, float z) =>
        float.IsFinite(x) && float.IsFinite(z) &&
        x is >= SectorGeometry.SimulationMinimumX and <= SectorGeometry.SimulationMaximumX && z is >= SectorGeometry.SimulationMinimumZ and <= SectorGeometry.SimulationMaximumZ;

    /// <summary>
    /// None requires entity id 0, and Player or Npc require a nonzero id. Any other kind value,
    /// including arbitrary bytes cast from the wire, is rejected.
    /// </summary>
    public static bool IsValidTarget(GroupTargetKind kind, uint entityId) =>
        kind switch
        {
            GroupTargetKind.None => entityId == 0,
            GroupTargetKind.Player or GroupTargetKind.Npc => entityId != 0,
            _ => false
        };
}

public static class GroupMarkerSerializer
{
    /// <summary>
    /// Each size follows its layout. A ping request is the type plus two 4-byte floats, 9 bytes. A
    /// ping adds a 4-byte sender id and a sector byte, 14 bytes. A target request is the type, a
    /// kind byte and a 4-byte entity id, 6 bytes. A target adds a 4-byte sharer id and a sector
    /// byte, 11 bytes.
    /// </summary>
    public const int PingRequestSize = 9;
    public const int PingSize = 14;
    public const int TargetRequestSize = 6;
    public const int TargetSize = 11;

    public static byte[] Serialize(GroupPingRequestPacket packet)
    {
        if (!GroupMarkerRules.IsValidPoint(packet.X, packet.Z))
        {
            throw new ArgumentException("GroupPingRequest non valida.", nameof(packet));
        }

        var data = new byte[PingRequestSize];
        data[0] = (byte)PacketType.GroupPingRequest;
        // X and Z are written as little-endian IEEE 754 singles at bytes 1 and 5.
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(1, 4), packet.X);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(5, 4), packet.Z);
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out GroupPingRequestPacket packet)
    {
        packet = default;
        if (data.Length != PingRequestSize || data[0] != (byte)PacketType.GroupPingRequest)
        {
            return false;
        }

        // Any 4-byte pattern reads as some float, including NaN, so the point check after reading
        // is what rejects such frames.
        var x = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(1, 4));
        var z = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(5, 4));
        if (!GroupMarkerRules.IsValidPoint(x, z))
        {
            return false;
        }

        packet = new GroupPingRequestPacket(x, z);
        return true;
    }

    public static byte[] Serialize(GroupPingPacket packet)
    {
        if (packet.SenderPlayerEntityId == 0 ||
            !SectorTopology.IsKnown(packet.SectorId) ||
            !GroupMarkerRules.IsValidPoint(packet.X, packet.Z))
        {
            throw new ArgumentException("GroupPing non valido.", nameof(packet));
        }

        var data = new byte[PingSize];
        data[0] = (byte)PacketType.GroupPing;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.SenderPlayerEntityId);
        data[5] = (byte)packet.SectorId;
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(6, 4), packet.X);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(10, 4), packet.Z);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out GroupPingPacket packet)
    {
        packet = default;
        if (data.Length != PingSize || data[0] != (byte)PacketType.GroupPing)
        {
            return false;
        }

        var sender = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        // The sector byte is cast without a range check, and IsKnown decides whether the value
        // names a sector.
        var sector = (SectorId)data[5];
        var x = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(6, 4));
        var z = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(10, 4));
        if (sender == 0 || !SectorTopology.IsKnown(sector) ||
            !GroupMarkerRules.IsValidPoint(x, z))
        {
            return false;
        }

        packet = new GroupPingPacket(sender, sector, x, z);
        return true;
    }

    public static byte[] Serialize(GroupTargetRequestPacket packet)
    {
        if (!GroupMarkerRules.IsValidTarget(packet.Kind, packet.EntityId))
        {
            throw new ArgumentException("GroupTargetRequest non valida.", nameof(packet));
        }

        var data = new byte[TargetRequestSize];
        data[0] = (byte)PacketType.GroupTargetRequest;
        data[1] = (byte)packet.Kind;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(2, 4), packet.EntityId);
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out GroupTargetRequestPacket packet)
    {
        packet = default;
        if (data.Length != TargetRequestSize || data[0] != (byte)PacketType.GroupTargetRequest)
        {
            return false;
        }

        // A kind byte other than None, Player or Npc falls to the default arm of IsValidTarget.
        // Kind Player with entity 0, or kind None with entity 9, also fails.
        var kind = (GroupTargetKind)data[1];
        var entityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(2, 4));
        if (!GroupMarkerRules.IsValidTarget(kind, entityId))
        {
            return false;
        }

        packet = new GroupTargetRequestPacket(kind, entityId);
        return true;
    }

    public static byte[] Serialize(GroupTargetPacket packet)
    {
        if (packet.SharerPlayerEntityId == 0 ||
            !SectorTopology.IsKnown(packet.SectorId) ||
            !GroupMarkerRules.IsValidTarget(packet.Kind, packet.EntityId))
        {
            throw new ArgumentException("GroupTarget non valido.", nameof(packet));
        }

        var data = new byte[TargetSize];
        data[0] = (byte)PacketType.GroupTarget;
        BinaryPrimitives.WriteUInt32LittleEndian(
            data.AsSpan(1, 4), packet.SharerPlayerEntityId);
        data[5] = (byte)packet.SectorId;
        // In this frame the kind sits at byte 6, between the sector and the entity id. In the
        // request frame it sits at byte 1.
        data[6] = (byte)packet.Kind;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(7, 4), packet.EntityId);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out GroupTargetPacket packet)
    {
        packet = default;
        if (data.Length != TargetSize || data[0] != (byte)PacketType.GroupTarget)
        {
            return false;
        }

        var sharer = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        var sector = (SectorId)data[5];
        var kind = (GroupTargetKind)data[6];
        var entityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(7, 4));
        // A sharer id of 0 is rejected, as the sender id 0 is for pings. The target entity id may
        // be 0 only with kind None.
        if (sharer == 0 || !SectorTopology.IsKnown(sector) ||
            !GroupMarkerRules.IsValidTarget(kind, entityId))
        {
            return false;
        }

        packet = new GroupTargetPacket(sharer, sector, kind, entityId);
        return true;
    }
}
